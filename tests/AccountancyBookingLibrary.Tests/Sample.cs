using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// Bookings and relations as a caller fills them.
    /// </summary>
    internal static class Sample
    {
        public static Relation Relation(string code) => new Relation
        {
            Code = code,
            Name = "Bakkerij " + code,
            SearchCode = "BAK" + code,
            Street = "Dorpsstraat",
            HouseNumber = "12",
            ZipCode = "1234 AB",
            City = "Ede",
            Country = "NL",
            Telephone = "0318-123456",
            Email = "info@bakkerij.nl",
            Iban = "NL91ABNA0417164300",
            Bic = "ABNANL2A",
            VatNumber = "NL.123.456.789.B01",
            Kvk = "12345678",
            ContactPerson = "J. de Vries",
            PaymentTerm = "30",
        };

        /// <summary>
        /// Two rules: 100,00 on 8000 with 21,00 VAT (card H, code 2) and 50,00 on 8100 with 4,50
        /// VAT (card L, code 1); 175,50 in all.
        /// </summary>
        public static Booking Booking(string invoiceNumber = "2024001", string relationCode = "1001") => new Booking
        {
            Relation = Relation(relationCode),
            InvoiceNumber = invoiceNumber,
            BookNumber = invoiceNumber,
            InvoiceDate = new DateTime(2024, 3, 7),
            TransactionDate = new DateTime(2024, 3, 8),
            Description = "Factuur " + invoiceNumber,
            InvoicePrice = 175.50m,
            CustomerCard = "1300",
            JournalCode = "VRK",
            Amount = 3,
            PaymentReference = "REF" + invoiceNumber,
            BookingRules = new List<BookingRule>
            {
                new BookingRule { Ledger = "8000", PriceExclusive = 100m, Amount = 2, Weight = 5m, ProjectCode = "P1", Btw = new Btw { Card = "H", Code = "2", Price = 21m } },
                new BookingRule { Ledger = "8100", PriceExclusive = 50m, Amount = 1, Weight = 2.5m, ProjectCode = "P2", Btw = new Btw { Card = "L", Code = "1", Price = 4.50m } },
            }
        };

        /// <summary>
        /// The request of a page in a web application at https://boekhouding.example.nl, whose
        /// sign-in callback is https://boekhouding.example.nl/callback.aspx.
        /// </summary>
        public static HttpRequest Request() => new HttpRequest("", "https://boekhouding.example.nl/instellingen/koppel.aspx", "");

        /// <summary>
        /// The authorisation URL names client calvador-id and the callback, and a code is exchanged
        /// for the refresh token that the sign-in server issued.
        /// </summary>
        public static async Task AssertSignIn(IOAuthService oauth, Func<string> issuedRefreshToken)
        {
            string url = oauth.GetAuthorisationUrl();
            Assert.Contains("client_id=calvador-id", url);
            Assert.Contains("redirect_uri=https://boekhouding.example.nl/callback.aspx", url);
            CalvadorResult<string> exchanged = await oauth.GetRefreshToken("code-123");
            Assert.True(exchanged.Valid);
            Assert.Equal(issuedRefreshToken(), exchanged.Result);
        }

        /// <summary>
        /// Books two bookings (2024001 for 1001, 2024002 for 1002) with validation and asserts
        /// that each is taken; gives the service back as the file service it also is.
        /// </summary>
        public static async Task<FileResult> BookTwo(IBookingService service, BookingType bookingType)
        {
            service.SetBookingType(bookingType);
            foreach (Booking booking in new[] { Booking("2024001", "1001"), Booking("2024002", "1002") })
            {
                Result result = await service.DoBookingWithValidation(booking);
                Assert.True(result.Valid, string.Join("; ", result.Errors));
            }
            return ((IFileService)service).CreateFile();
        }
    }
}
