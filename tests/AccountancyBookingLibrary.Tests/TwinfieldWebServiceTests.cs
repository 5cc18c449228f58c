/*
 * Checks the Twinfield web service against the static Office object: each test clears it, seeds
 * it, books through a service from BookingServiceFactory, then reads back the dimensions and
 * transaction XML the service stored there. Service applies the booking type, period 3 and year
 * 2024 before any booking, which fixes the expected "2024/3" period. The tests also follow the
 * OAuth refresh: the OauthRefreshToken event, the new token on the service and its write-back into
 * the config object. The last test builds the sign-in URL from an HttpRequest and exchanges a code
 * for a refresh token.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using TwinfieldApi;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// Twinfield bookings and sign-in against the in-memory office of the client
    /// stand-in.
    /// </summary>
    public class TwinfieldWebServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor is where the shared
        /// static Office gets reset; without Clear, transactions and dimensions from one test would
        /// break the Single and Count checks of the next.
        /// </summary>
        public TwinfieldWebServiceTests()
        {
            Office.Clear();
            // Only ledgers 8000 and 8100 exist, so a booking rule on any other ledger, such as
            // 9999 further down, is refused by the office.
            Office.AddDimension("PNL", "8000");
            Office.AddDimension("PNL", "8100");
        }

        /// <summary>
        /// Returns a new config object on each call, so a test that edits it, such as clearing the
        /// refresh token, leaves the others untouched.
        /// </summary>
        private static TwinfieldWebServiceConfig Config(string administrationCode = "NLA001") => new TwinfieldWebServiceConfig
        {
            AdministrationCode = administrationCode,
            OAuthConfig = new OAuthConfig { ClientID = "calvador", ClientSecret = "geheim", RefreshToken = "eerste-token" }
        };

        private static IBookingService Service(TwinfieldWebServiceConfig config, BookingType bookingType)
        {
            // Period and year are set through IHasPeriod and IHasPeriodYear after creation; the
            // header period is built from both, here 2024 and 3 giving "2024/3".
            IBookingService service = BookingServiceFactory.CreateTwinfFieldWebService(config);
            service.SetBookingType(bookingType);
            ((IHasPeriod)service).SetPeriod(3);
            ((IHasPeriodYear)service).SetPeriodYear(2024);
            return service;
        }

        [Fact]
        public async Task Settings_need_an_administration_code()
        {
            Assert.True((await BookingServiceFactory.CreateTwinfFieldWebService(Config()).ValidateConfigSettings()).Valid);

            // An empty administration code gives exactly one error, which is why Equal rather than
            // Contains is used.
            Result refused = await BookingServiceFactory.CreateTwinfFieldWebService(Config("")).ValidateConfigSettings();
            Assert.False(refused.Valid);
            Assert.Equal(new[] { "Geen administratiecode ingevuld" }, refused.Errors);
        }

        [Fact]
        public async Task Sales_booking_creates_the_relation_and_stores_the_transaction_in_the_period()
        {
            TwinfieldWebServiceConfig config = Config();
            IBookingService service = Service(config, BookingType.Sales);
            // Counts OauthRefreshToken events so the test can require exactly one refresh for the
            // whole booking.
            int refreshed = 0;
            ((IOAuthService)service).OauthRefreshToken += (sender, e) => refreshed++;

            Result result = await service.DoBookingWithValidation(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal(SoftwareService.Twinfield_Webservice, service.GetName());
            // The sales booking must have added a DEB dimension for relation 1001, carrying the
            // administration code as its office.
            XElement dimension = Office.Dimensions.Single(d => (string)d.Element("type") == "DEB");
            Assert.Equal(new[] { "1001", "Bakkerij 1001", "NLA001" }, new[] { "code", "name", "office" }.Select(e => (string)dimension.Element(e)));
            XElement header = Office.Transactions.Single().Element("header");
            Assert.Equal(new[] { "VRK", "2024/3", "20240307", "2024001" }, new[] { "code", "period", "date", "invoicenumber" }.Select(e => (string)header.Element(e)));
            XElement[] lines = Office.Transactions.Single().Element("lines").Elements("line").ToArray();
            // The amounts come out with a dot and two decimals, 175.50, even though TestSetup runs
            // the tests under nl-NL. Line two of the transaction is skipped; line three holds 50
            // net plus 4.50 VAT.
            Assert.Equal(new[] { "1001", "debit", "175.50" }, new[] { "dim2", "debitcredit", "value" }.Select(e => (string)lines[0].Element(e)));
            Assert.Equal(new[] { "8100", "credit", "50", "L", "4.50" }, new[] { "dim1", "debitcredit", "value", "vatcode", "vatvalue" }.Select(e => (string)lines[2].Element(e)));
            Assert.Equal(1, refreshed);
            // The refreshed token must differ from the first one and must also be written back
            // into the config the caller passed in.
            Assert.NotEqual("eerste-token", ((IOAuthService)service).GetRefreshToken());
            Assert.Equal(config.OAuthConfig.RefreshToken, ((IOAuthService)service).GetRefreshToken());
        }

        [Fact]
        public async Task Purchase_booking_for_a_known_relation_creates_no_second_dimension()
        {
            // With CRD 1001 already present, the count stays at the two PNL ledgers plus this one,
            // which shows no relation was added.
            Office.AddDimension("CRD", "1001");
            IBookingService service = Service(Config(), BookingType.Purchase);

            Result result = await service.DoBooking(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal(3, Office.Dimensions.Count);
            Assert.Equal("credit", (string)Office.Transactions.Single().Element("lines").Element("line").Element("debitcredit"));
        }

        [Fact]
        public async Task Each_administration_books_with_its_own_sign_in()
        {
            IBookingService signedIn = Service(Config(), BookingType.Sales);
            TwinfieldWebServiceConfig notSignedIn = Config("NLA002");
            // A second administration with no refresh token is created after the first. The
            // booking through the first service must still succeed.
            notSignedIn.OAuthConfig.RefreshToken = null;
            Service(notSignedIn, BookingType.Sales);

            Result result = await signedIn.DoBooking(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
        }

        [Fact]
        public async Task Unknown_ledger_comes_back_with_the_office_message()
        {
            IBookingService service = Service(Config(), BookingType.Sales);
            Booking booking = Sample.Booking();
            booking.BookingRules[0].Ledger = "9999";

            Result result = await service.DoBooking(booking);

            Assert.False(result.Valid);
            Assert.Equal(new[] { "Grootboekrekening 9999 bestaat niet" }, result.Errors);
            // A refused ledger leaves no transaction behind, so nothing is partly stored.
            Assert.Empty(Office.Transactions);
        }

        [Fact]
        public async Task Sign_in_builds_the_callback_url_and_exchanges_a_code()
        {
            IOAuthService oauth = OAuthCallbackServiceFactory.CreateTwinfieldWebService(Config(), Sample.Request());

            Assert.Contains(HttpUtility.UrlEncode("https://boekhouding.example.nl/callback.aspx"), oauth.GetAuthorisationUrl());
            // A request on a non-default port must keep that port in the encoded callback URL.
            IOAuthService atRoot = OAuthCallbackServiceFactory.CreateTwinfieldWebService(Config(), new HttpRequest("", "https://boekhouding.example.nl:8443/", ""));
            Assert.Contains(HttpUtility.UrlEncode("https://boekhouding.example.nl:8443/callback.aspx"), atRoot.GetAuthorisationUrl());
            CalvadorResult<string> exchanged = await oauth.GetRefreshToken("code-123");
            Assert.True(exchanged.Valid);
            Assert.False(string.IsNullOrEmpty(exchanged.Result));
            Assert.NotEqual("eerste-token", exchanged.Result);

            // An empty code is refused with a fixed message in Errors[0] rather than an exception.
            CalvadorResult<string> refused = await oauth.GetRefreshToken("");
            Assert.False(refused.Valid);
            Assert.Equal("Er is iets fout gegaan bij het opvragen van tokens", refused.Errors[0]);
        }
    }
}
