/*
 * Runs iMUIS bookings over SOAP against a MuisStandIn server that each test builds in its
 * constructor. The server has one environment, "BAKKER", holding ledgers 8000 and 8100 and journal
 * VRK, which are exactly the ones Sample.Booking uses. xUnit makes a new instance of the class for
 * each test, so every test starts with fresh tables, sessions and journal posts. Dispose releases
 * every service made through Service before the server itself. The tests then read the server's
 * sessions, tables and journal posts to see what each call left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using StandIns;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// iMUIS bookings through SOAP against the local stand-in (App.config points MuisUrl at
    /// it).
    /// </summary>
    public class MuisWebServiceTests : IDisposable
    {
        private readonly MuisStandIn muis = new MuisStandIn(18105);
        private readonly MuisStandIn.Environment environment = new MuisStandIn.Environment();
        /// <summary>
        /// Every service the tests create, so that Dispose can release them; both Service and the
        /// login test add to it.
        /// </summary>
        private readonly List<IBookingService> services = new List<IBookingService>();

        public MuisWebServiceTests()
        {
            // The administration code "BAKKER" is what Service passes to the factory, so any other
            // code finds no environment.
            muis.Environments["BAKKER"] = environment;
            environment.Add("GRB", "8000");
            environment.Add("GRB", "8100");
            environment.Add("DAGBOEK", "VRK");
        }

        public void Dispose()
        {
            // Services are disposed first and the server last.
            foreach (IDisposable service in services)
                service.Dispose();
            muis.Dispose();
        }

        private async Task<IBookingService> Service(BookingType bookingType)
        {
            // Validation logs in with the administration code; the login test shows that it leaves
            // one session on the server.
            IBookingService service = BookingServiceFactory.CreateMuisWebService("BAKKER");
            services.Add(service);
            Assert.True((await service.ValidateConfigSettings()).Valid);
            // The keep-alive goes out at once on a timer; let it arrive before the test goes on.
            SpinWait.SpinUntil(() => muis.KeepAlives > 0, 5000);
            service.SetBookingType(bookingType);
            ((IHasPeriod)service).SetPeriod(3);
            ((IHasPeriodYear)service).SetPeriodYear(2024);
            return service;
        }

        [Fact]
        public async Task Login_needs_a_known_administration_code()
        {
            await Service(BookingType.Sales);
            Assert.Single(muis.Sessions);

            // The unknown service is added to the list as well, so Dispose releases it even though
            // its login is refused.
            IBookingService unknown = BookingServiceFactory.CreateMuisWebService("ONBEKEND");
            services.Add(unknown);
            Result refused = await unknown.ValidateConfigSettings();
            Assert.False(refused.Valid);
            Assert.Equal(new[] { "Een foutieve administratiesleutel ingevuld" }, refused.Errors);
        }

        [Fact]
        public async Task Sales_booking_creates_the_debtor_and_posts_a_line_per_rule()
        {
            IBookingService service = await Service(BookingType.Sales);

            Result result = await service.DoBookingWithValidation(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            Assert.Equal(SoftwareService.Muis_Webservice, service.GetName());
            Dictionary<string, string> debtor = environment.Tables["DEB"].Single();
            // The VAT number is stored without dots: the sample's NL.123.456.789.B01 becomes
            // NL123456789B01.
            Assert.Equal(new[] { "1001", "Bakkerij 1001", "Ede", "NL123456789B01" }, new[] { "NR", "NAAM", "PLAATS", "BTWNR" }.Select(f => debtor[f]));
            // One journal post per booking rule, so the two-rule sample gives two.
            Assert.Equal(2, environment.Journaalposten.Count);
            Dictionary<string, string> post = environment.Journaalposten[1];
            // Post [1] is the second rule: relation 1001 against ledger 8100 with VAT code 1, 50
            // and 4,50 in Dutch decimal notation. It is dated with the invoice date, 7 March, not
            // the transaction date.
            Assert.Equal(new[] { "2024", "3", "VRK", "1001", "8100", "1", "50", "4,50", "07-03-2024", "2024001" },
                new[] { "JR", "PN", "DAGB", "REK", "TEGREK", "BTW", "BEDRBOEK", "BEDRBTW", "DAT", "FACT" }.Select(f => post[f]));
        }

        [Fact]
        public async Task Purchase_booking_for_a_known_creditor_creates_no_relation()
        {
            environment.Add("CRE", "1001");
            IBookingService service = await Service(BookingType.Purchase);

            Result result = await service.DoBooking(Sample.Booking());

            Assert.True(result.Valid, string.Join("; ", result.Errors));
            // The creditor added above is reused rather than duplicated, and a purchase leaves the
            // debtor table empty.
            Assert.Single(environment.Tables["CRE"]);
            Assert.Empty(environment.Tables["DEB"]);
            Assert.Equal(2, environment.Journaalposten.Count);
        }

        [Fact]
        public async Task Unknown_ledger_is_refused_and_nothing_is_posted()
        {
            // The debtor already exists, so the only failure left is the unknown ledger.
            environment.Add("DEB", "1001");
            IBookingService service = await Service(BookingType.Sales);
            Booking booking = Sample.Booking();
            booking.BookingRules[1].Ledger = "9999";

            Result result = await service.DoBooking(booking);

            Assert.False(result.Valid);
            Assert.Equal(new[] { "grootboek 9999 niet gevonden" }, result.Errors);
            // Not even the first rule is posted, although its ledger 8000 is known.
            Assert.Empty(environment.Journaalposten);
        }

        [Fact]
        public async Task Logout_ends_the_session()
        {
            IBookingService service = await Service(BookingType.Sales);

            Assert.True((await ((ILogOut)service).Logout()).Valid);

            Assert.Empty(muis.Sessions);
        }
    }
}
