/*
 * Result that carries a typed value next to validity and errors.
 */
namespace AccountancyBookingLibrary.Entities
{
    public class CalvadorResult<T> : Result
    {
        public T Result { get; set; }
    }
}
