/*
 * Common contract for booking services: set the booking type, check configuration, book with or
 * without validation, and report which service it is.
 */
using AccountancyBookingLibrary.Entities;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface IBookingService
    {
        Task<Result> DoBooking(Booking booking);

        Task<Result> DoBookingWithValidation(Booking booking);

        void SetBookingType(BookingType bookingType);

        Task<Result> ValidateConfigSettings();

        SoftwareService GetName();
    }
}
