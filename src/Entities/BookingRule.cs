/*
 * One rule line of a booking: ledger, net price, optional VAT part, quantity, weight and project.
 */
namespace AccountancyBookingLibrary.Entities
{
    public class BookingRule
    {
        public string Ledger { get; set; }

        public decimal? PriceExclusive { get; set; }

        public Btw Btw { get; set; }

        public decimal? Amount { get; set; }

        public decimal? Weight { get; set; }

        public string ProjectCode { get; set; }

        public string ProjectDescription { get; set; }
    }
}
