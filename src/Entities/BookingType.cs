/*
 * Marks whether a booking is handled as sales or as purchase.
 */
namespace AccountancyBookingLibrary.Entities
{
    public enum BookingType
    {
        Sales,
        Purchase
    }
}
