/*
 * Builds the CASH XML element for one booking in three parts: a header R301 line for the whole
 * invoice, one R301 line per booking rule, and one R301 VAT line per VAT card holding the summed
 * amounts. Signs depend on the booking type. For sales the header amount is positive and the rule
 * and VAT amounts are negative; for any other type the header is negative and the rest are
 * positive. VAT totals are collected in a dictionary while the rule lines are written, and they
 * are emitted only after all rule lines. The element is returned without an XML declaration, and
 * callers serialize it.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Utilities;
using System.Collections.Generic;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Services.Shared.Cash
{
    /// <summary>
    /// Class CashSharedUtility.
    /// </summary>
    internal static class CashSharedUtility
    {
        /// <summary>
        /// Creates the import data booking XML.
        /// </summary>
        /// <param name="booking">The booking.</param>
        /// <param name="bookingType">Type of the booking.</param>
        /// <returns>XElement.</returns>
        public static XElement CreateImportDataBookingXML(Booking booking, BookingType bookingType)
        {
            // Multiplier applied to rule and VAT amounts for sales only.
            int negetave = -1;
            XElement cash = new XElement("CASH");

            // Create Booking
            XElement r301 = new XElement("R301");
            // The header sign is the opposite of the rule sign. For sales, an InvoicePrice of 121
            // is written as 121.00 while its rules are negated; for purchases the header becomes
            // -121.00.
            int sign = bookingType == BookingType.Sales ? 1 : -1;
            r301.Add(new XElement("F101", booking.Relation.Code.SetMaxLenght(6)));
            r301.Add(new XElement("F201", booking.CustomerCard.SetMaxLenght(6)));
            // Dates are written as two-digit year, month and day. Amounts use the "0.00" format,
            // whose decimal separator follows the current culture.
            r301.Add(new XElement("F302", string.Format("{0:yyMMdd}", booking.InvoiceDate)));
            // The header description is the relation's search code followed by the transaction
            // date in dd-MM-yyyy, passed through SetMaxLenght with 25.
            r301.Add(new XElement("F306", string.Format("{0} {1:dd-MM-yyyy}", booking.Relation.SearchCode, booking.TransactionDate).SetMaxLenght(25)));
            r301.Add(new XElement("F307", string.Format("{0:0.00}", booking.InvoicePrice * sign)));
            // InvoiceNumber is written twice: under F309 with limit 6 and under F477 with limit
            // 16.
            r301.Add(new XElement("F309", booking.InvoiceNumber.SetMaxLenght(6)));
            r301.Add(new XElement("F901", booking.JournalCode.SetMaxLenght(6)));
            r301.Add(new XElement("F477", booking.InvoiceNumber.SetMaxLenght(16)));
            cash.Add(r301);

            // Collects VAT per VAT card. The value is a copy of the first booking rule seen for that
            // card, and later rules with the same card add their amounts into it.
            Dictionary<string, BookingRule> bookingRules = new Dictionary<string, BookingRule>();
            foreach (BookingRule bookingRule in booking.BookingRules)
            {
                List<XElement> data = new List<XElement>();

                XElement ruleLine = new XElement("R301");
                XElement f201 = new XElement("F201", bookingRule.Ledger.SetMaxLenght(6));
                data.Add(f201);
                XElement f302 = new XElement("F302", string.Format("{0:yyMMdd}", booking.InvoiceDate));
                data.Add(f302);
                XElement f307 = new XElement("F307", string.Format("{0:0.00}", bookingRule.PriceExclusive));
                // Rule amounts are PriceExclusive as given for purchases and negated for sales, so
                // 100 becomes -100.00.
                if (bookingType == BookingType.Sales)
                    f307 = new XElement("F307", string.Format("{0:0.00}", bookingRule.PriceExclusive * negetave));

                // Rules without a Btw still get a line but add nothing to the VAT totals.
                if (bookingRule.Btw != null)
                {
                    // The totals are added into the stored copy, so the caller's booking keeps its
                    // own amounts.
                    if (bookingRules.ContainsKey(bookingRule.Btw.Card))
                    {
                        var btw = bookingRules[bookingRule.Btw.Card].Btw;
                        // Example: two rules on one card with PriceExclusive 100 and 50 and VAT 21
                        // and 10.5 end up as a single entry holding 150 and 31.5.
                        btw.Price += bookingRule.Btw.Price;

                        bookingRules[bookingRule.Btw.Card].PriceExclusive += bookingRule.PriceExclusive;
                    }
                    else
                    {
                        // A card enters the dictionary only with a nonzero VAT price. If its first
                        // rule has zero VAT, a later rule on the same card with nonzero VAT
                        // creates the entry, and the zero rule's PriceExclusive is not counted.
                        if (bookingRule.Btw.Price != 0)
                        {
                            bookingRules.Add(bookingRule.Btw.Card, new BookingRule { PriceExclusive = bookingRule.PriceExclusive, Btw = new Btw { Price = bookingRule.Btw.Price } });
                        }
                    }
                }

                data.Add(f307);
                // Rule lines use the booking description, while the header and VAT lines use
                // search code and date.
                XElement f306 = new XElement("F306", booking.Description.SetMaxLenght(25));
                data.Add(f306);
                XElement f901 = new XElement("F901", booking.JournalCode.SetMaxLenght(6));
                data.Add(f901);
                XElement f911 = new XElement("F911", bookingRule.ProjectCode.SetMaxLenght(3));
                data.Add(f911);

                ruleLine.Add(data);
                cash.Add(ruleLine);
            }

            // Runs only after every rule has been read, so each card's totals are complete; it
            // writes one VAT line per card.
            foreach (KeyValuePair<string, BookingRule> keyValuePair in bookingRules)
            {
                XElement vatLine = new XElement("R301");
                List<XElement> data = new List<XElement>();

                // The card key itself is written as the account of the VAT line.
                XElement f201 = new XElement("F201", keyValuePair.Key.SetMaxLenght(6));
                data.Add(f201);
                XElement f302 = new XElement("F302", string.Format("{0:yyMMdd}", booking.InvoiceDate));
                data.Add(f302);
                // F305 carries the summed net amount and F307 the summed VAT, both negated for
                // sales. In the example above, 150 and 31.5 become -150.00 and -31.50.
                XElement f305 = new XElement("F305", string.Format("{0:0.00}", keyValuePair.Value.PriceExclusive));
                XElement f307 = new XElement("F307", string.Format("{0:0.00}", keyValuePair.Value.Btw.Price));

                if (bookingType == BookingType.Sales)
                {
                    f305 = new XElement("F305", string.Format("{0:0.00}", keyValuePair.Value.PriceExclusive * negetave));
                    f307 = new XElement("F307", string.Format("{0:0.00}", keyValuePair.Value.Btw.Price * negetave));
                }

                data.Add(f305);
                data.Add(f307);
                XElement f306 = new XElement("F306", string.Format("{0} {1:dd-MM-yyyy}", booking.Relation.SearchCode, booking.TransactionDate).SetMaxLenght(25));
                data.Add(f306);
                XElement f901 = new XElement("F901", booking.JournalCode.SetMaxLenght(6));
                data.Add(f901);
                vatLine.Add(data);
                cash.Add(vatLine);
            }

            return cash;
        }
    }
}
