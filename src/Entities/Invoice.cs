/*
 * Pairs an invoice number with its Open amount, a non-nullable decimal.
 */
namespace AccountancyBookingLibrary.Entities
{
    public class Invoice
    {
        public string InvoiceNumber { get; set; }
        public decimal Open { get; set; }
    }
}
