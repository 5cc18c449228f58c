/*
 * Names the two kinds of relation, customer and supplier.
 */
namespace AccountancyBookingLibrary.Entities
{
    public enum Relationtype
    {
        customer,
        supplier
    }
}
