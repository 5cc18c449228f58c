/*
 * Checks the Visma eAccounting service against a VismaStandIn listening on port 18103: the
 * constructor seeds it with accounts, two VAT codes and a payment term, and the tests read back
 * the JSON that the service posted to it. Each booking test gets its service from Service, which
 * hooks the refresh event and sets the booking type and book date before booking. The tests also
 * follow the OAuth refresh to the last token the VismaStandIn issued. A final test runs sign-in
 * and revoke through the callback factory.
 */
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
    /// Visma eAccounting bookings and sign-in against the local stand-in (App.config
    /// points VismaApiUrl and VismaAuthUrl at it).
    /// </summary>
    public class VismaWebServiceTests : IDisposable
    {
        /// <summary>
        /// Each test instance opens its own VismaStandIn on the same port; Dispose closes it after
        /// the test so the next one can open it again.
        /// </summary>
        private readonly VismaStandIn visma = new VismaStandIn(18103);
        private readonly OAuthConfig config = new OAuthConfig { ClientID = "calvador-id", ClientSecret = "geheim", RefreshToken = "eerste-token" };
        /// <summary>
        /// Id of the VAT code "2" entry; a later check expects the first revenue row to refer to
        /// this Id rather than to the code "1" entry.
        /// </summary>
        private readonly Guid hoog = Guid.NewGuid();
        /// <summary>
        /// An instance field, so the count starts at zero for every test.
        /// </summary>
        private int refreshed;

        public VismaWebServiceTests()
        {
            foreach (string number in new[] { "1300", "8000", "8100" })
                visma.Held["accounts"].Add(new JObject { ["Number"] = number });
            visma.Held["vatcodes"].Add(new JObject { ["Id"] = hoog, ["Code"] = "2" });
            visma.Held["vatcodes"].Add(new JObject { ["Id"] = Guid.NewGuid(), ["Code"] = "1" });
            // The only payment term, so its Id is the one a newly created customer must carry.
            visma.Held["termsofpayments"].Add(new JObject { ["Id"] = Guid.NewGuid(), ["TermsOfPaymentTypeId"] = "30" });
        }

        public void Dispose() => visma.Dispose();

        private IBookingService Service(BookingType bookingType)
        {
            IBookingService service = BookingServiceFactory.CreateVismaAccountviewWebService(config, true);
            ((IOAuthService)service).OauthRefreshToken += (sender, e) => refreshed++;
            service.SetBookingType(bookingType);
            ((IHasBookDate)service).SetBookDate(new DateTime(2024, 4, 1));
            return service;
        }

        [Fact]
        public async Task Settings_need_a_refresh_token()
        {
            // An empty OAuthConfig has no refresh token, which is the one error reported.
            Result refused = await BookingServiceFactory.CreateVismaAccountviewWebService(new OAuthConfig(), false).ValidateConfigSettings();

            Assert.False(refused.Valid);
            Assert.Equal(new[] { "Geen tokens aanwezig. Opnieuw aanmelden bij instellingen/boekhouden" }, refused.Errors);
        }

        [Fact]
        public async Task Sales_booking_creates_the_customer_and_stores_the_voucher()
        {
            IBookingService service = Service(BookingType.Sales);

            Result result = await service.DoBookingWithValidation(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal(SoftwareService.VismaEaccounting_webservice, service.GetName());
            // No customer 1001 exists in Held, so exactly one customer must be posted.
            JObject customer = visma.PostedTo("customers").Single();
            Assert.Equal(new[] { "1001", "Bakkerij 1001", (string)visma.Held["termsofpayments"][0]["Id"] }, new[] { "CustomerNumber", "Name", "TermsOfPaymentId" }.Select(f => (string)customer[f]));
            JObject item = visma.PostedTo("customerledgeritems/customerledgeritemswithvoucher").Single();
            // The ledger item must point at the customer created just before it.
            Assert.Equal((string)customer["Id"], (string)item["CustomerId"]);
            // Amounts come out without trailing zeros, 175.5 and 25.5, unlike the 175.50 string in
            // the Twinfield XML.
            Assert.Equal(new[] { "2024001", "175.5", "25.5" }, new[] { "InvoiceNumber", "TotalAmountInvoiceCurrency", "VATAmountInvoiceCurrency" }.Select(f => (string)item[f]));
            Assert.Equal(new DateTime(2024, 4, 1), (DateTime)item["Voucher"]["VoucherDate"]);
            JToken[] rows = item["Voucher"]["Rows"].ToArray();
            Assert.Equal(new[] { "1300", "175.5", "0" }, new[] { "AccountNumber", "DebitAmount", "CreditAmount" }.Select(f => (string)rows[0][f]));
            // Rows[0] debits the full 175.5 to 1300 and this row credits 121, leaving 54.5 for the
            // third row.
            Assert.Equal(new[] { "8000", "121", hoog.ToString() }, new[] { "AccountNumber", "CreditAmount", "VatCodeId" }.Select(f => (string)rows[1][f]));
            Assert.Equal(1, refreshed);
            Assert.Equal(visma.RefreshTokens.Last(), ((IOAuthService)service).GetRefreshToken());
        }

        [Fact]
        public async Task Purchase_booking_for_a_known_supplier_stores_the_invoice_rows()
        {
            // With supplier 1001 already held, the booking must post no supplier.
            visma.Held["suppliers"].Add(new JObject { ["Id"] = Guid.NewGuid(), ["SupplierNumber"] = "1001" });
            IBookingService service = Service(BookingType.Purchase);

            Result result = await service.DoBooking(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Empty(visma.PostedTo("suppliers"));
            JObject invoice = visma.PostedTo("supplierinvoices").Single();
            Assert.Equal((string)visma.Held["suppliers"][0]["Id"], (string)invoice["SupplierId"]);
            // A purchase reverses the sides: 1300 is credited 175.5 instead of debited. The field
            // name is DebetAmount.
            Assert.Equal(new[] { "1300", "0", "175.5" }, new[] { "AccountNumber", "DebetAmount", "CreditAmount" }.Select(f => (string)invoice["Rows"][0][f]));
            // The third row carries LineNumber 2, the same as its index.
            Assert.Equal(new[] { "8100", "54.5", "2" }, new[] { "AccountNumber", "DebetAmount", "LineNumber" }.Select(f => (string)invoice["Rows"][2][f]));
        }

        [Fact]
        public async Task Unknown_account_is_refused_and_nothing_is_posted()
        {
            // The customer already exists, so the failure can only come from the account lookup.
            visma.Held["customers"].Add(new JObject { ["Id"] = Guid.NewGuid(), ["CustomerNumber"] = "1001" });
            IBookingService service = Service(BookingType.Sales);
            Booking booking = Sample.Booking();
            booking.BookingRules[0].Ledger = "9999";

            Result result = await service.DoBooking(booking);

            Assert.False(result.Valid);
            Assert.Contains("bij /v2/accounts?$filter=Number eq 9999 niks gevonden", result.Errors);
            // The unknown account stops the booking before any request is posted.
            Assert.Empty(visma.Posted);
        }

        [Fact]
        public async Task Sign_in_builds_the_authorisation_url_exchanges_a_code_and_revokes()
        {
            IOAuthService oauth = OAuthCallbackServiceFactory.CreateVismaAccountviewWebService(config, false, Sample.Request());

            // The token the sign-in returns must be the single refresh token the VismaStandIn
            // issued; revoking it afterwards must succeed.
            await Sample.AssertSignIn(oauth, () => visma.RefreshTokens.Single());
            Assert.True((await oauth.RevokeToken()).Valid);
        }
    }
}
