/*
 * Runs Reeleezee imports over SOAP against a ReeleezeeStandIn server with one user, "bakker", and
 * checks the customers, vendors and invoices that the server keeps per user as XML elements.
 * Services are built with a user name, a password and a book date of 1 April 2024, and they skip
 * validation unless a test asks for it. A booking imports both its relation and its invoice.
 * Refused bookings and wrong logins come back as Result errors carrying the service's own message,
 * and they leave the user's data unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using StandIns;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// Reeleezee imports through SOAP against the local stand-in (App.config points
    /// ReeleezeeUrl at it).
    /// </summary>
    public class ReeleezeeWebServiceTests : IDisposable
    {
        private readonly ReeleezeeStandIn reeleezee = new ReeleezeeStandIn(18106);
        private readonly ReeleezeeStandIn.User user = new ReeleezeeStandIn.User { Password = "geheim" };

        public ReeleezeeWebServiceTests()
        {
            reeleezee.Users["bakker"] = user;
        }

        public void Dispose() => reeleezee.Dispose();

        private static IBookingService Service(BookingType bookingType, string password = "geheim")
        {
            // The password parameter lets tests build a service with an empty or wrong password
            // against the same user.
            IBookingService service = BookingServiceFactory.CreateReeleezeeWebService(new ReeleezeeWebServiceConfig { UserName = "bakker", Password = password });
            service.SetBookingType(bookingType);
            ((IHasBookDate)service).SetBookDate(new DateTime(2024, 4, 1));
            return service;
        }

        /// <summary>
        /// Matches on local name, so XML namespaces don't matter, and reads the first match in
        /// document order; First throws if no element has that name.
        /// </summary>
        private static string Value(XElement parent, string name) => (string)parent.Descendants().First(e => e.Name.LocalName == name);

        [Fact]
        public async Task Settings_need_a_user_name_and_password()
        {
            Assert.True((await Service(BookingType.Sales).ValidateConfigSettings()).Valid);

            // An empty password is refused by validation itself, with the message below.
            Result refused = await Service(BookingType.Sales, "").ValidateConfigSettings();
            Assert.False(refused.Valid);
            Assert.Equal(new[] { "Geen geldige inlog ingesteld bij de administratie" }, refused.Errors);
        }

        [Fact]
        public async Task Sales_booking_imports_the_customer_and_then_the_invoice()
        {
            IBookingService service = Service(BookingType.Sales);

            Result result = await service.DoBookingWithValidation(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal(SoftwareService.Reeleezee_webservice, service.GetName());
            Assert.Equal("Bakkerij 1001", Value(user.Customers["1001"], "FullName"));
            XElement invoice = user.SalesInvoices.Single();
            // DocumentDate is the sample's invoice date and BookDate is the date set in Service;
            // both are written as yyyy-MM-dd.
            Assert.Equal(new[] { "2024001", "2024-03-07", "2024-04-01" }, new[] { "ReferenceNumber", "DocumentDate", "BookDate" }.Select(e => Value(invoice, e)));
            XElement[] lines = invoice.Descendants().Where(e => e.Name.LocalName == "Line").ToArray();
            Assert.Equal(2, lines.Length);
            // The second line carries the second rule's price excluding VAT (50) and its VAT code
            // 1.
            Assert.Equal(new[] { "50", "1" }, new[] { "Price", "VatCode" }.Select(e => Value(lines[1], e)));
        }

        [Fact]
        public async Task Purchase_booking_imports_the_vendor_and_the_invoice()
        {
            IBookingService service = Service(BookingType.Purchase);

            Result result = await service.DoBooking(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal("Bakkerij 1001", Value(user.Vendors["1001"], "FullName"));
            XElement invoice = user.PurchaseInvoices.Single();
            Assert.Equal("2024001", Value(invoice, "Reference"));
            // Value reads only the first VatAmount; 21 matches the first rule's VAT.
            Assert.Equal("21", Value(invoice, "VatAmount"));

            Booking nameless = Sample.Booking("2024002");
            nameless.Relation.Name = null;
            // The same service is reused; a relation without a name is refused and no second
            // invoice is imported, so the count stays at one.
            Result refused = await service.DoBooking(nameless);
            Assert.False(refused.Valid);
            Assert.Equal(new[] { "Relatie zonder naam" }, refused.Errors);
            Assert.Single(user.PurchaseInvoices);
        }

        [Fact]
        public async Task Wrong_credentials_come_back_with_the_service_message()
        {
            // No validation runs first, so the wrong password only shows when the booking is sent,
            // and the service's message comes back as the error.
            Result result = await Service(BookingType.Sales, "fout").DoBooking(Sample.Booking());

            Assert.False(result.Valid);
            Assert.Equal(new[] { "Gebruikersnaam of wachtwoord onjuist" }, result.Errors);
            Assert.Empty(user.Customers);
        }
    }
}
