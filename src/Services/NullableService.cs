/*
 * Supplies a booking service whose run always fails, returning a Result marked invalid with a
 * message that no config is linked.
 */
using AccountancyBookingLibrary.Entities;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Services
{
    internal class NullableService : BookingService
    {
        protected override Task<Result> DoBookingService(Booking booking)
        {
            Result result = new Result();
            result.Valid = false;
            result.Errors.Add("Config is niet gekoppeld aan service");
            return Task.FromResult(result);
        }
    }
}
