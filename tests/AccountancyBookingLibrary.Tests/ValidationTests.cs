/*
 * Checks DoBookingWithValidation against incomplete bookings: the Dutch error messages, that a
 * refused booking writes nothing, and that DoBooking books without checking. The same booking is
 * run through several factory services to show that the journal-code and VAT-card checks depend on
 * the service.
 */
using System.Text;
using System.Threading.Tasks;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// DoBookingWithValidation refuses an incomplete booking with the Dutch messages, and the
    /// checks follow what each service switches on.
    /// </summary>
    public class ValidationTests
    {
        [Fact]
        public async Task Incomplete_booking_is_refused_and_adds_nothing_while_DoBooking_skips_the_checks()
        {
            IBookingService service = BookingServiceFactory.CreateTsAgroFileService();
            service.SetBookingType(BookingType.Sales);
            Booking booking = Sample.Booking();
            booking.Relation.Name = "";
            // An empty name and no booking rules give three messages at once, since an empty rule
            // list also has no ledger.
            booking.BookingRules.Clear();

            Result refused = await service.DoBookingWithValidation(booking);

            Assert.False(refused.Valid);
            Assert.Contains("Geen relatienaam ingevuld", refused.Errors);
            Assert.Contains("Geen boekingregels", refused.Errors);
            Assert.Contains("Geen grootboek in boekingregels", refused.Errors);
            // After the refusal, the file service still produces an empty file.
            Assert.Empty(((IFileService)service).CreateFile().Bytes);

            // DoBooking skips the checks, so the same incomplete booking is accepted and still
            // written as a line starting with the invoice number's fields.
            Assert.True((await service.DoBooking(booking)).Valid);
            Assert.StartsWith("0,\"V\",\"1300\",\"\",\"\",\"2024001\",", Encoding.UTF8.GetString(((IFileService)service).CreateFile().Bytes));
        }

        [Fact]
        public async Task Journal_code_is_only_required_where_the_service_switches_it_on()
        {
            Booking booking = Sample.Booking();
            // Only the journal code is removed here, so any error can come only from that check.
            booking.JournalCode = null;

            IBookingService twinfield = BookingServiceFactory.CreateTwinfFieldExcelFileService();
            twinfield.SetBookingType(BookingType.Sales);
            Result refused = await twinfield.DoBookingWithValidation(booking);
            IBookingService afas = BookingServiceFactory.CreateAsafCSVlFileservice();
            afas.SetBookingType(BookingType.Sales);

            Assert.False(refused.Valid);
            Assert.Equal(new[] { "Geen dagboekcode ingevuld" }, refused.Errors);
            // The AFAS CSV service accepts the booking without a journal code.
            Assert.True((await afas.DoBookingWithValidation(booking)).Valid);
        }

        [Fact]
        public async Task A_missing_vat_card_is_refused_unless_the_service_disables_the_check()
        {
            Booking booking = Sample.Booking();
            booking.JournalCode = null;
            booking.BookingRules[0].Btw.Card = null;

            IBookingService file = BookingServiceFactory.CreateTwinfFieldExcelFileService();
            file.SetBookingType(BookingType.Sales);
            IBookingService web = BookingServiceFactory.CreateMuisWebService("ADM1");
            web.SetBookingType(BookingType.Sales);

            // The file service reports the journal-code error before the VAT-card error. The Muis
            // web service reports only the first, because it does not check the VAT card.
            Assert.Equal(new[] { "Geen dagboekcode ingevuld", "Geen btwkaart in boekingregels" }, (await file.DoBookingWithValidation(booking)).Errors);
            Assert.Equal(new[] { "Geen dagboekcode ingevuld" }, (await web.DoBookingWithValidation(booking)).Errors);
        }
    }
}
