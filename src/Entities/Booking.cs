/*
 * Holds one invoice to be booked: the relation, its rule lines, header values such as dates,
 * numbers and journal code, and an optional attachment.
 */
using System;
using System.Collections.Generic;

namespace AccountancyBookingLibrary.Entities
{
    public class Booking
    {
        /// <summary>
        /// Relation and BookingRules start non-null, so readers need no null check unless a caller
        /// later sets them to null.
        /// </summary>
        public Booking()
        {
            this.Relation = new Relation();
            BookingRules = new List<BookingRule>();
        }

        public Relation Relation { get; set; }

        public List<BookingRule> BookingRules { get; set; }

        public string BookNumber { get; set; }

        public DateTime? InvoiceDate { get; set; }

        public DateTime? TransactionDate { get; set; }

        public string InvoiceIdDatabase { get; set; }

        public string InvoiceNumber { get; set; }

        public string Description { get; set; }

        public decimal? InvoicePrice { get; set; }

        public string CustomerCard { get; set; }

        public string JournalCode { get; set; }

        public decimal? Amount { get; set; }

        public string PaymentReference { get; set; }

        public bool? IsCredit
        {
            get
            {
                // Only a positive price counts as not credit: 0 and -50 both give true, 100 gives
                // false, and a null price gives null.
                return InvoicePrice.HasValue ? (InvoicePrice > 0 ? false : true) : (bool?)null;
            }
        }

        public byte[] Attachment { get; set; }

        public string Type { get; set; }
    }
}
