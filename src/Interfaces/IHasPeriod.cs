/*
 * Optional capability: a service that accepts a nullable period number.
 */
using AccountancyBookingLibrary.Entities;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface IHasPeriod
    {
        void SetPeriod(int? period);
    }
}
