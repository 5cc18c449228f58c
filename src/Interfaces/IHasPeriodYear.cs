/*
 * Optional capability: a service that accepts a nullable period year.
 */
using AccountancyBookingLibrary.Entities;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface IHasPeriodYear
    {
        void SetPeriodYear(int? year);
    }
}
