/*
 * Optional capability: a service that accepts a nullable booking date.
 */
using AccountancyBookingLibrary.Entities;
using System;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface IHasBookDate
    {
        void SetBookDate(DateTime? bookDate);
    }
}
