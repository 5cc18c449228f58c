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
    /// Cash bookings through SOAP against the local stand-in (App.config points CashUrl at it).
    /// </summary>
    public class CashWebServiceTests : IDisposable
    {
        /// <summary>
        /// The relation number, email and password repeat those in Config(), so the administration
        /// code is the only setting the tests vary.
        /// </summary>
        private readonly CashStandIn cash = new CashStandIn(18104) { RelationNumber = "4711", Email = "boekhouder@bakkerij.nl", Password = "geheim" };
        private readonly CashStandIn.Administration administration = new CashStandIn.Administration();

        public CashWebServiceTests()
        {
            // A second administration is registered, but only the one kept in the field under
            // BAKKER is inspected by the asserts.
            cash.Administrations["ANDERE"] = new CashStandIn.Administration();
            cash.Administrations["BAKKER"] = administration;
            // These are the ledgers and the single journal that the sample booking refers to. Any
            // journal outside this list, such as MEM, is refused.
            administration.Ledgers.AddRange(new[] { "1300", "8000", "8100" });
            administration.Journals.Add("VRK");
        }

        public void Dispose() => cash.Dispose();

        /// <summary>
        /// The default code BAKKER matches the seeded administration, and passing any other code
        /// exercises the refusal path.
        /// </summary>
        private static CashWebserviceConfig Config(string administrationCode = "BAKKER")
            => new CashWebserviceConfig { RelationNumber = "4711", Email = "boekhouder@bakkerij.nl", Password = "geheim", AdministrationCode = administrationCode };

        private static Booking Booking()
        {
            Booking booking = Sample.Booking();
            booking.Relation.Fax = "0318-654321";
            return booking;
        }

        [Fact]
        public async Task Settings_need_an_administration_of_the_account()
        {
            // A code that exists for the account validates successfully.
            Assert.True((await BookingServiceFactory.CreateCashWebService(Config()).ValidateConfigSettings()).Valid);

            // ONBEKEND is not a key in Administrations, and the error text is expected verbatim.
            Result refused = await BookingServiceFactory.CreateCashWebService(Config("ONBEKEND")).ValidateConfigSettings();
            Assert.False(refused.Valid);
            Assert.Contains("Fout bij opvragen webservice: Onjuiste administratiecode", refused.Errors);
        }

        [Fact]
        public async Task Sales_booking_imports_the_relation_and_then_the_booking()
        {
            IBookingService service = BookingServiceFactory.CreateCashWebService(Config());
            service.SetBookingType(BookingType.Sales);

            Result result = await service.DoBookingWithValidation(Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal(SoftwareService.cash_WebService, service.GetName());
            // Relation 1001 is not yet in administration.Relations, so two documents arrive in
            // order: the relation (R101) first, then the booking (R301 records).
            Assert.Equal(2, administration.Imported.Count);
            XElement relation = administration.Imported[0].Element("R101");
            Assert.Equal(new[] { "1001", "Bakkerij 1001", "Dorpsstraat 12" }, new[] { "F0101", "F0103", "F0105" }.Select(f => (string)relation.Element(f)));
            XElement[] records = administration.Imported[1].Elements("R301").ToArray();
            // The first R301 record is the header: relation 1001, collection ledger 1300, journal
            // VRK and the full total with a comma decimal, 175,50.
            Assert.Equal(new[] { "1001", "1300", "VRK", "175,50" }, new[] { "F101", "F201", "F901", "F307" }.Select(f => (string)records[0].Element(f)));
            // records[2] is the 8100 rule, which on a sales booking is booked negative as -50,00.
            Assert.Equal(new[] { "8100", "-50,00" }, new[] { "F201", "F307" }.Select(f => (string)records[2].Element(f)));
        }

        [Fact]
        public async Task Purchase_booking_for_a_known_relation_imports_only_the_booking()
        {
            // The relation is already known, so only the booking document is imported.
            administration.Relations.Add("1001");
            IBookingService service = BookingServiceFactory.CreateCashWebService(Config());
            service.SetBookingType(BookingType.Purchase);

            Result result = await service.DoBooking(Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            // A purchase booking flips the sign, so the total becomes -175,50.
            Assert.Equal("-175,50", (string)administration.Imported.Single().Element("R301").Element("F307"));
        }

        [Fact]
        public async Task Unknown_journal_is_refused_and_nothing_is_imported()
        {
            administration.Relations.Add("1001");
            IBookingService service = BookingServiceFactory.CreateCashWebService(Config());
            service.SetBookingType(BookingType.Sales);
            Booking booking = Booking();
            // MEM is not in Journals, so the booking is refused before anything, the relation
            // included, is imported.
            booking.JournalCode = "MEM";

            Result result = await service.DoBooking(booking);

            Assert.False(result.Valid);
            Assert.Equal(new[] { "Dagboek MEM bestaat niet" }, result.Errors);
            Assert.Empty(administration.Imported);
        }
    }
}
