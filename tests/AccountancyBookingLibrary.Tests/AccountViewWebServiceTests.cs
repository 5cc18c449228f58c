using System;
using System.Linq;
using System.Threading.Tasks;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// AccountView bookings and sign-in against the local stand-in (App.config points
    /// AccountViewApiUrl at it).
    /// </summary>
    public class AccountViewWebServiceTests : IDisposable
    {
        private readonly AccountViewStandIn accountView = new AccountViewStandIn(18102);
        /// <summary>
        /// Its Code matches config.CompanyCode. The other company is added ahead of it, so if the
        /// service used the first company, the assertions on this one would fail.
        /// </summary>
        private readonly AccountViewStandIn.Company company = new AccountViewStandIn.Company { Id = "c-42", Code = "BAKKER", Description = "Bakkerij" };
        private readonly AccountviewdWebServiceConfig config = new AccountviewdWebServiceConfig
        {
            CompanyCode = "BAKKER",
            OAuthConfig = new OAuthConfig { ClientID = "calvador-id", ClientSecret = "geheim", RefreshToken = "eerste-token" }
        };
        /// <summary>
        /// Counts OauthRefreshToken events. The sales test expects exactly 1 after validation plus
        /// one booking.
        /// </summary>
        private int refreshed;

        public AccountViewWebServiceTests()
        {
            accountView.Companies.Add(new AccountViewStandIn.Company { Id = "c-1", Code = "ANDERE" });
            accountView.Companies.Add(company);
            company.Held["DJ1"].Add(new JObject { ["DJ_CODE"] = "VRK", ["GROSS_FLG"] = false });
            // The sales test expects the debtor on 1300 and lines on 8000 and 8100. Another test
            // adds 8200 with QTY_MAND 2 and expects its TRN_QTY to be empty.
            foreach (string ledger in new[] { "1300", "8000", "8100" })
                company.Held["GL1"].Add(new JObject { ["ACCT_NR"] = ledger, ["QTY_MAND"] = 1, ["WGT_MAND"] = 3 });
            // Only codes 1 and 2 are held, so code 9 in the refusal test finds nothing.
            company.Held["VA1"].Add(new JObject { ["VAT_CODE"] = "1" });
            company.Held["VA1"].Add(new JObject { ["VAT_CODE"] = "2" });
        }

        public void Dispose() => accountView.Dispose();

        /// <summary>
        /// The handler is attached before ValidateConfigSettings, so a refresh during validation is
        /// counted too. Asserting Valid here makes a failed sign-in show up at this point, not as a
        /// booking error.
        /// </summary>
        private async Task<IBookingService> Service(BookingType bookingType)
        {
            IBookingService service = BookingServiceFactory.CreateAccountviewWebService(config);
            ((IOAuthService)service).OauthRefreshToken += (sender, e) => refreshed++;
            Assert.True((await service.ValidateConfigSettings()).Valid);
            service.SetBookingType(bookingType);
            ((IHasBookDate)service).SetBookDate(new DateTime(2024, 4, 1));
            return service;
        }

        [Fact]
        public async Task Settings_need_a_refresh_token()
        {
            config.OAuthConfig.RefreshToken = "";

            Result refused = await BookingServiceFactory.CreateAccountviewWebService(config).ValidateConfigSettings();

            Assert.False(refused.Valid);
            Assert.Equal(new[] { "Geen tokens aanwezig. Opnieuw aanmelden bij instellingen/boekhouden" }, refused.Errors);
        }

        [Fact]
        public async Task Sales_booking_creates_the_debtor_and_stores_the_journal_page()
        {
            IBookingService service = await Service(BookingType.Sales);

            Result result = await service.DoBookingWithValidation(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal(SoftwareService.Accountview_Webservice, service.GetName());
            JObject debtor = company.Held["AR1"].Single();
            // The booking carries no existing debtor 1001, so the service must create it in AR1.
            Assert.Equal(new[] { "1001", "Bakkerij 1001", "Dorpsstraat 12", "1300" }, new[] { "SUB_NR", "ACCT_NAME", "ADDRESS1", "ACCT_NR" }.Select(f => (string)debtor[f]));
            JObject page = company.Pages.Single();
            Assert.Equal(new DateTime(2024, 4, 1), (DateTime)page["BookDate"]);
            Assert.Equal(new[] { "VRK", "1001", "2024001", "175.50", "3" }, new[] { "DJ_CODE", "SUB_NR", "INV_NR", "TGT_BAL", "PERIOD" }.Select(f => (string)page[f]));
            JToken[] lines = page["LINES"].ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Equal(new[] { "8100", "50", "1", "4.50", "1.00" }, new[] { "ACCT_NR", "AMOUNT", "VAT_CODE", "VAT_AMT", "TRN_QTY" }.Select(f => (string)lines[1][f]));
            Assert.Equal(1, refreshed);
            // RefreshTokens keeps the newest last, so the service must hold the token from the
            // most recent refresh.
            Assert.Equal(accountView.RefreshTokens.Last(), ((IOAuthService)service).GetRefreshToken());
        }

        [Fact]
        public async Task Purchase_booking_for_a_known_creditor_creates_no_contact()
        {
            // With creditor 1001 already held, the booking reuses it: no contact is posted, and
            // the page's SUB_NR is 1001.
            company.Held["AP1"].Add(new JObject { ["SUB_NR"] = "1001", ["ACCT_NR"] = "1600", ["CRED_SHOW"] = true });
            IBookingService service = await Service(BookingType.Purchase);

            Result result = await service.DoBooking(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Empty(company.ContactsPosted);
            Assert.Equal("1001", (string)company.Pages.Single()["SUB_NR"]);
        }

        [Fact]
        public async Task Lines_keep_their_columns_without_vat_or_on_a_ledger_that_rejects_a_quantity()
        {
            company.Held["GL1"].Add(new JObject { ["ACCT_NR"] = "8200", ["QTY_MAND"] = 2, ["WGT_MAND"] = 3 });
            IBookingService service = await Service(BookingType.Sales);
            Booking booking = Sample.Booking();
            // The second rule moves to 8200 and loses its VAT. The expected result is empty
            // VAT_CODE, VAT_AMT and TRN_QTY, while TRN_WGT stays 2.50 and the first line is
            // unchanged.
            booking.BookingRules[1].Ledger = "8200";
            booking.BookingRules[1].Btw = null;

            Result result = await service.DoBooking(booking);

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            JToken[] lines = company.Pages.Single()["LINES"].ToArray();
            string[] fields = { "ACCT_NR", "VAT_CODE", "VAT_AMT", "TRN_QTY", "TRN_WGT" };
            Assert.Equal(new[] { "8000", "2", "21", "2.00", "5.00" }, fields.Select(f => (string)lines[0][f]));
            Assert.Equal(new[] { "8200", "", "", "", "2.50" }, fields.Select(f => (string)lines[1][f]));
        }

        [Fact]
        public async Task Unknown_vat_code_is_refused_and_nothing_is_posted()
        {
            IBookingService service = await Service(BookingType.Sales);
            Booking booking = Sample.Booking();
            // Code 9 is not held. Empty Pages and ContactsPosted mean the VAT check must come
            // before the debtor or the page is sent.
            booking.BookingRules[1].Btw.Code = "9";

            Result result = await service.DoBooking(booking);

            Assert.False(result.Valid);
            Assert.Contains("bij btwcode 9  niks gevonden", result.Errors);
            Assert.Empty(company.Pages);
            Assert.Empty(company.ContactsPosted);
        }

        [Fact]
        public async Task Sign_in_builds_the_authorisation_url_and_exchanges_a_code()
        {
            IOAuthService oauth = OAuthCallbackServiceFactory.CreateAccountviewWebService(config, Sample.Request());

            await Sample.AssertSignIn(oauth, () => accountView.RefreshTokens.Single());
        }
    }
}
