/*
 * Runs SnelStart bookings against the static in-memory Administratie from the
 * SnelStart.B2B.V2.Client namespace, then checks the relations, bookings, VAT rows and attachments
 * it holds afterwards. Because Administratie is static, the constructor clears it before each test
 * and seeds a Dutch country and ledgers 8000 and 8100, keeping the ids that the assertions compare
 * against. Each test builds its service from a connection key, validates it, sets the booking type
 * and books a Sample booking. The checks then cover how relation codes, countries, ledgers,
 * amounts and VAT are resolved into SnelStart records.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using SnelStart.B2B.V2.Client;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// SnelStart bookings against the in-memory administration of the client stand-in.
    /// </summary>
    public class SnelStartWebServiceTests
    {
        /// <summary>
        /// A user-and-password pair encoded as Base64 and passed to the factory as the connection
        /// key.
        /// </summary>
        private static readonly string KoppelSleutel = Convert.ToBase64String(Encoding.UTF8.GetBytes("gebruiker:geheim"));
        /// <summary>
        /// New ids for each test instance, kept so the assertions can check that the booking points
        /// at these very records.
        /// </summary>
        private readonly Guid nederland = Guid.NewGuid();
        private readonly Guid omzetHoog = Guid.NewGuid();

        public SnelStartWebServiceTests()
        {
            // Administratie is static and shared between tests, so it has to be cleared before
            // seeding. Otherwise relations and bookings from an earlier test would break the
            // Single assertions.
            Administratie.Clear();
            Administratie.Landen.Add(new LandModel { Id = nederland, Landcode = "NL" });
            Administratie.Grootboeken.Add(new GrootboekModel { Id = omzetHoog, Nummer = 8000 });
            Administratie.Grootboeken.Add(new GrootboekModel { Id = Guid.NewGuid(), Nummer = 8100 });
        }

        private static async Task<IBookingService> Service(BookingType bookingType)
        {
            IBookingService service = BookingServiceFactory.CreateSnelstartWebService(KoppelSleutel);
            Assert.True((await service.ValidateConfigSettings()).Valid);
            service.SetBookingType(bookingType);
            return service;
        }

        [Fact]
        public async Task Sales_booking_creates_the_customer_and_books_lines_and_vat()
        {
            IBookingService service = await Service(BookingType.Sales);

            // The result carries the id of the new sales booking, which is compared below with the
            // stored booking.
            var result = (CalvadorResult<Guid>)await service.DoBookingWithValidation(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal(SoftwareService.snelstart_WebService, service.GetName());
            RelatieModel klant = Administratie.Relaties.Single();
            Assert.Equal(new[] { "Klant" }, klant.RelatieSoort);
            // Relation code "1001" is stored as the number 1001.
            Assert.Equal(1001, klant.Relatiecode);
            Assert.Equal("Bakkerij 1001", klant.Naam);
            Assert.Equal("Dorpsstraat 12", klant.VestigingsAdres.Straat);
            // The country is linked by finding code NL among the seeded countries.
            Assert.Equal(nederland, klant.VestigingsAdres.Land.Id);
            // The VAT number loses its dots, as in NL.123.456.789.B01 to NL123456789B01.
            Assert.Equal("NL123456789B01", klant.BtwNummer);
            VerkoopBoekingModel boeking = Administratie.Verkoopboekingen.Single();
            Assert.Equal(result.Result, boeking.Id);
            Assert.Equal(klant.Id, boeking.Klant.Id);
            Assert.Equal("2024001", boeking.Factuurnummer);
            // Factuurbedrag is the booking's InvoicePrice of 175,50 taken as it is.
            Assert.Equal(175.50m, boeking.Factuurbedrag);
            // Ledger 8000 of the first rule resolves to the seeded record's id. The amounts are
            // the rules' prices excluding VAT, and the VAT rows hold 21 and 4,50 in rule order.
            Assert.Equal(omzetHoog, boeking.Boekingsregels[0].Grootboek.Id);
            Assert.Equal(new[] { 100m, 50m }, boeking.Boekingsregels.Select(r => r.Bedrag));
            Assert.Equal(new[] { BtwSoortModel.Laag, BtwSoortModel.Hoog }, boeking.Boekingsregels.Select(r => r.BtwSoort).ToArray());
            Assert.Equal(new[] { 21m, 4.50m }, boeking.Btw.Select(b => b.BtwBedrag));
        }

        [Fact]
        public async Task Purchase_booking_for_a_known_supplier_creates_no_second_relation()
        {
            // A supplier with code 1001 already exists, so the purchase links to it instead of
            // adding a relation.
            Administratie.Relaties.Add(new RelatieModel { Id = Guid.NewGuid(), Relatiecode = 1001, RelatieSoort = new[] { "Leverancier" }.ToList() });
            IBookingService service = await Service(BookingType.Purchase);

            Result result = await service.DoBooking(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Single(Administratie.Relaties);
            InkoopboekingModel boeking = Administratie.Inkoopboekingen.Single();
            // The purchase booking refers to the seeded supplier's id.
            Assert.Equal(Administratie.Relaties[0].Id, boeking.Leverancier.Id);
            Assert.Equal(new[] { BtwSoortModel.Laag, BtwSoortModel.Hoog }, boeking.Boekingsregels.Select(r => r.BtwSoort).ToArray());
            Assert.Empty(Administratie.Verkoopboekingen);
        }

        [Fact]
        public async Task Attachment_is_stored_with_the_booking_as_invoice_pdf()
        {
            IBookingService service = await Service(BookingType.Sales);
            Booking booking = Sample.Booking();
            booking.Attachment = new byte[] { 1, 2, 3 };

            Assert.True((await service.DoBooking(booking)).Valid);

            VerkoopBoekingBijlageContentModel bijlage = Administratie.VerkoopboekingBijlages.Single();
            Assert.Equal(Administratie.Verkoopboekingen.Single().Id, bijlage.ParentIdentifier);
            // The file name is factuur plus the invoice number plus .pdf, and the attachment is
            // linked to the booking through its id.
            Assert.Equal("factuur2024001.pdf", bijlage.FileName);
            Assert.Equal(booking.Attachment, bijlage.Content);
        }

        [Fact]
        public async Task Unknown_ledger_is_refused_and_nothing_is_booked()
        {
            IBookingService service = await Service(BookingType.Sales);
            Booking booking = Sample.Booking();
            booking.BookingRules[1].Ledger = "9999";

            Result result = await service.DoBooking(booking);

            Assert.False(result.Valid);
            // Contains rather than Equal, so other errors may come along with the ledger message.
            Assert.Contains("9999 Grootboek bestaat niet", result.Errors);
            // Nothing is booked, even though the first rule's ledger 8000 exists.
            Assert.Empty(Administratie.Verkoopboekingen);
        }
    }
}
