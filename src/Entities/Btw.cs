/*
 * VAT part of a rule: its card, code and VAT amount.
 */
namespace AccountancyBookingLibrary.Entities
{
    public class Btw
    {
        public string Card { get; set; }

        public string Code { get; set; }

        public decimal? Price { get; set; }
    }
}
