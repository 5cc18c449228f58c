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
    /// Exact Online bookings and sign-in against the local stand-in (App.config points
    /// ExactOnlineApiUrl at it).
    /// </summary>
    public class ExactOnlineWebServiceTests : IDisposable
    {
        private readonly ExactOnlineStandIn exact = new ExactOnlineStandIn(18101);
        /// <summary>
        /// A refresh token is present here so that validation can succeed; the refusal test instead
        /// uses an empty OAuthConfig.
        /// </summary>
        private readonly OAuthConfig config = new OAuthConfig { ClientID = "calvador-id", ClientSecret = "geheim", RefreshToken = "eerste-token" };
        /// <summary>
        /// Counts OauthRefreshToken events over one test; the sales test expects exactly one.
        /// </summary>
        private int refreshed;

        public ExactOnlineWebServiceTests()
        {
            // Each code gets its own Guid. The service resolves codes to these ids, and entries
            // then carry the id, as the GLAccount check for 8100 shows.
            foreach (string code in new[] { "1300", "8000", "8100" })
                exact.Held["GLAccounts"][code] = Guid.NewGuid();
            exact.Held["Journals"]["VRK"] = Guid.NewGuid();
            exact.Held["VATCodes"]["1"] = Guid.NewGuid();
            exact.Held["VATCodes"]["2"] = Guid.NewGuid();
        }

        public void Dispose() => exact.Dispose();

        private async Task<IBookingService> Service(BookingType bookingType)
        {
            IBookingService service = BookingServiceFactory.CreateExactOnlineWebService(config);
            ((IOAuthService)service).OauthRefreshToken += (sender, e) => refreshed++;
            Assert.True((await service.ValidateConfigSettings()).Valid);
            service.SetBookingType(bookingType);
            return service;
        }

        [Fact]
        public async Task Settings_need_a_refresh_token()
        {
            // An empty OAuthConfig has no refresh token, so validation fails with exactly this one
            // message.
            Result refused = await BookingServiceFactory.CreateExactOnlineWebService(new OAuthConfig()).ValidateConfigSettings();

            Assert.False(refused.Valid);
            Assert.Equal(new[] { "Geen tokens aanwezig. Opnieuw aanmelden bij instellingen/boekhouden" }, refused.Errors);
        }

        [Fact]
        public async Task Sales_booking_creates_the_customer_and_stores_the_entry()
        {
            IBookingService service = await Service(BookingType.Sales);
            ((IHasBookDate)service).SetBookDate(new DateTime(2024, 4, 1));

            Result result = await service.DoBookingWithValidation(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            // Relation 1001 is not held, so an account is posted first; its ID then becomes the
            // entry's Customer.
            JObject account = exact.PostedTo("Accounts").Single();
            Assert.Equal(new[] { "1001", "Bakkerij 1001", "Dorpsstraat 12", "C" }, new[] { "Code", "Name", "AddressLine1", "Status" }.Select(f => (string)account[f]));
            JObject entry = exact.PostedTo("SalesEntries").Single();
            Assert.Equal("VRK", (string)entry["Journal"]);
            Assert.Equal(new DateTime(2024, 4, 1), (DateTime)entry["EntryDate"]);
            Assert.Equal(2024001, (int)entry["InvoiceNumber"]);
            Assert.Equal((Guid)account["ID"], (Guid)entry["Customer"]);
            // The second line is the 8100 rule: amount 50, VAT code 1 and VAT amount 4.5.
            JToken line = entry["SalesEntryLines"][1];
            Assert.Equal(exact.Held["GLAccounts"]["8100"], (Guid)line["GLAccount"]);
            Assert.Equal(50d, (double)line["AmountFC"]);
            Assert.Equal("1", (string)line["VATCode"]);
            Assert.Equal(4.5d, (double)line["VATAmountFC"]);
            Assert.Equal(1, refreshed);
            Assert.Equal(exact.RefreshTokens.Last(), ((IOAuthService)service).GetRefreshToken());
        }

        [Fact]
        public async Task Purchase_booking_with_an_attachment_links_the_document()
        {
            // The account key is padded with leading spaces. Because the service finds 1001 under
            // this key, it posts no account and uses this Guid as the Supplier.
            exact.Held["Accounts"]["                1001"] = Guid.NewGuid();
            IBookingService service = await Service(BookingType.Purchase);
            Booking booking = Sample.Booking();
            // A non-empty attachment makes the service post a Document and a DocumentAttachment,
            // which reference each other and the entry.
            booking.Attachment = new byte[] { 37, 80, 68, 70 };

            Result result = await service.DoBooking(booking);

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Empty(exact.PostedTo("Accounts"));
            JObject entry = exact.PostedTo("PurchaseEntries").Single();
            Assert.Equal(exact.Held["Accounts"]["                1001"], (Guid)entry["Supplier"]);
            JObject document = exact.PostedTo("Documents").Single();
            Assert.Equal("20", (string)document["Type"]);
            JObject attachment = exact.PostedTo("DocumentAttachments").Single();
            Assert.Equal((Guid)document["ID"], (Guid)attachment["Document"]);
            // The attachment's file name is built from the invoice number and carries a .pdf
            // extension.
            Assert.Equal("Factuur 2024001.pdf", (string)attachment["FileName"]);
            Assert.Equal(Convert.ToBase64String(booking.Attachment), (string)attachment["Attachment"]);
            Assert.Equal((Guid)document["ID"], (Guid)entry["Document"]);

            booking.InvoiceNumber = "2024002";
            // An empty attachment on a new invoice number is refused with the attachment error.
            booking.Attachment = new byte[0];
            Result refused = await service.DoBooking(booking);
            Assert.False(refused.Valid);
            Assert.Contains("fout bij aanmaken documentbijlage", refused.Errors);
        }

        [Fact]
        public async Task Unknown_gl_account_is_refused_and_nothing_is_posted()
        {
            IBookingService service = await Service(BookingType.Sales);
            Booking booking = Sample.Booking();
            // 9999 is not held among GLAccounts, and exact.Posted stays empty, so the ledger
            // lookup fails before anything is posted, account creation included.
            booking.BookingRules[0].Ledger = "9999";

            Result result = await service.DoBooking(booking);

            Assert.False(result.Valid);
            Assert.Contains("bij opvragen grootboek inkoopboek/verkoopboek 9999 fout", result.Errors);
            Assert.Empty(exact.Posted);
        }

        [Fact]
        public async Task Unknown_journal_and_vat_code_are_refused_on_every_booking()
        {
            IBookingService service = await Service(BookingType.Sales);
            Booking booking = Sample.Booking();
            booking.JournalCode = "MEM";
            booking.BookingRules[1].Btw.Code = "9";

            // The same bad booking is sent twice, and the second call must still report both
            // errors, so a failed lookup in the first call does not let the second through.
            await service.DoBooking(booking);
            Result again = await service.DoBooking(booking);

            Assert.False(again.Valid);
            // The double space inside the message is part of the expected text.
            Assert.Contains("bij dagboek  MEM opvragen fout", again.Errors);
            Assert.Contains("bij btwcode 9 opvragen fout", again.Errors);
            Assert.Empty(exact.PostedTo("SalesEntries"));
        }

        [Fact]
        public async Task Sign_in_builds_the_authorisation_url_and_exchanges_a_code()
        {
            IOAuthService oauth = OAuthCallbackServiceFactory.CreateExactOnlineWebService(config, Sample.Request());

            await Sample.AssertSignIn(oauth, () => exact.RefreshTokens.Single());
            Assert.Equal(SoftwareService.ExactOnline_Webservice, ((IBookingService)oauth).GetName());
        }
    }
}
