/*
 * Plain data holder for one postal address, kept as separate string parts with no checks.
 */
namespace AccountancyBookingLibrary.Entities
{
    public class Adress
    {
        public string Street { get; set; }

        public string HouseNumber { get; set; }

        public string ZipCode { get; set; }

        public string City { get; set; }

        public string Country { get; set; }
    }
}
