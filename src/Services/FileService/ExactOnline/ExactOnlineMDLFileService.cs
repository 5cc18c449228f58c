using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using System.Collections.Generic;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Services.FileService.ExactOnline
{
    class ExactOnlineMDLFileService : ExactOnlineFileService, IFileService
    {
        /// <summary>
        /// Sets Name so the service reports itself as the MDL XML variant; the flag goes to the
        /// base unchanged.
        /// </summary>
        public ExactOnlineMDLFileService(bool exportByProjectRace) : base(exportByProjectRace)
        {
            Name = SoftwareService.ExactOnline_MDL_XML_FileService;
        }

        protected override XElement FileFormatPurchase(Booking booking)
        {
            int flip = -1; //purchase require negative prices

            // The caller's total is flipped for the build and flipped back after it, so exporting
            // the booking again gives the same file. A null InvoicePrice stays null here and fails
            // later at .Value in line 0.
            booking.InvoicePrice = booking.InvoicePrice * flip;
            XElement transaction = CreateGlTransactionMDL(booking);
            booking.InvoicePrice = booking.InvoicePrice * flip;

            return transaction;
        }

        protected override XElement FileFormatSales(Booking booking)
        {
            int flip = -1; //sales require positive prices

            // Negates each rule's PriceExclusive and VAT in place on the caller's booking and
            // nothing restores them, so a rule of 100 with VAT 21 is written as -100 and -21, and
            // the caller sees those values afterwards.
            foreach (BookingRule bookingRule in booking.BookingRules)
            {
                bookingRule.PriceExclusive = bookingRule.PriceExclusive * flip;

                // A rule without Btw has no VAT to flip.
                if (bookingRule.Btw != null)
                    bookingRule.Btw.Price = bookingRule.Btw.Price * flip;
            }

            return CreateGlTransactionMDL(booking);
        }

        /// <summary>
        /// Wraps a value in an Amount element with a fixed EUR currency code; the value is written
        /// as given.
        /// </summary>
        private static XElement CreateAmountWithoutVat(decimal value)
        {
            XElement amount = new XElement("Amount");
            amount.Add(new XElement("Currency", new XAttribute("code", "EUR")));
            amount.Add(new XElement("Value", value));
            return amount;
        }

        /// <summary>
        /// Builds the line-0 entry: the invoice total booked on CustomerCard, with the relation as
        /// account and the invoice number as reference.
        /// </summary>
        private XElement CreateGlTransactionLineMDLZero(Booking booking)
        {
            XElement glTransactionLine = new XElement("GLTransactionLine", new XAttribute("line", 0));
            glTransactionLine.Add(Date);
            glTransactionLine.Add(FinYear);
            glTransactionLine.Add(FinPeriod);
            glTransactionLine.Add(CreateGLAccount(booking.CustomerCard));
            glTransactionLine.Add(new XElement("Description", booking.Description));
            glTransactionLine.Add(CreateAccount(booking.Relation));
            glTransactionLine.Add(CreateAmountWithoutVat(booking.InvoicePrice.Value));
            glTransactionLine.Add(CreateReference(booking.InvoiceNumber));
            return glTransactionLine;
        }

        /// <summary>
        /// Builds one rule line under the number the caller passes, on the rule's Ledger with
        /// Amount as quantity; a null Amount gives an empty Quantity element and a null
        /// PriceExclusive throws at .Value.
        /// </summary>
        private XElement CreateGlTransactionLineMDLBookingRule(BookingRule bookingRule, int line, Booking booking)
        {
            XElement glTransactionLine = new XElement("GLTransactionLine", new XAttribute("line", line));
            glTransactionLine.Add(Date);
            glTransactionLine.Add(FinYear);
            glTransactionLine.Add(FinPeriod);
            glTransactionLine.Add(CreateGLAccount(bookingRule.Ledger));
            glTransactionLine.Add(new XElement("Description", booking.Description));
            XElement amount = new XElement("Quantity", bookingRule.Amount);
            glTransactionLine.Add(amount);
            glTransactionLine.Add(CreateAmountWithoutVat(bookingRule.PriceExclusive.Value));
            return glTransactionLine;
        }
        /// <summary>
        /// VAT lines all share line number 9999, so several VAT cards give duplicate line
        /// attributes. The ledger is the VAT card.
        /// </summary>
        private XElement CreateGlTransactionLineMDLVat(BookingRule bookingRule, Booking booking)
        {
            XElement glTransactionLine = new XElement("GLTransactionLine", new XAttribute("line", 9999));
            glTransactionLine.Add(Date);
            glTransactionLine.Add(FinYear);
            glTransactionLine.Add(FinPeriod);

            glTransactionLine.Add(CreateGLAccount(bookingRule.Btw.Card));

            glTransactionLine.Add(new XElement("Description", booking.Description));

            // A null VAT price on any rule of this card makes the sum null, and .Value then
            // throws.
            glTransactionLine.Add(CreateAmountWithoutVat(bookingRule.Btw.Price.Value));

            return glTransactionLine;
        }

        private XElement CreateGlTransactionMDL(Booking booking)
        {
            XElement glTransaction = new XElement("GLTransaction", new XAttribute("entry", booking.InvoiceNumber));

            Date = CreateDate(booking.InvoiceDate.Value);
            FinYear = CreateFinYear(booking.InvoiceDate.Value.Year);
            FinPeriod = CreateFinPeriod(this.Period);

            //journal element just has code attribute
            glTransaction.Add(new XElement("Journal", new XAttribute("code", booking.JournalCode)));

            XElement invoice = CreateGlTransactionLineMDLZero(booking);

            glTransaction.Add(invoice);

            int line = 1;
            // Groups VAT by Btw.Card. A copy of the first rule for a card is stored and used as the
            // accumulator, so the caller's rules keep their own amounts.
            Dictionary<string, BookingRule> BtwCodes = new Dictionary<string, BookingRule>();
            foreach (BookingRule bookingRule in booking.BookingRules)
            {
                XElement bookingRuleLine = CreateGlTransactionLineMDLBookingRule(bookingRule, line, booking);

                if (bookingRule.Btw != null)
                {
                    // A null Btw.Card makes ContainsKey throw ArgumentNullException.
                    if (BtwCodes.ContainsKey(bookingRule.Btw.Card))
                    {
                        // With rules of 100/21 and 50/10.5 on one card, the VAT line shows 31.5.
                        BtwCodes[bookingRule.Btw.Card].PriceExclusive = BtwCodes[bookingRule.Btw.Card].PriceExclusive + bookingRule.PriceExclusive;

                        BtwCodes[bookingRule.Btw.Card].Btw.Price = BtwCodes[bookingRule.Btw.Card].Btw.Price + bookingRule.Btw.Price;
                    }
                    else
                    {
                        // The copy keeps only PriceExclusive and the VAT card and price; its
                        // ledger, amount and project fields stay null.
                        BtwCodes.Add(bookingRule.Btw.Card, new BookingRule { PriceExclusive = bookingRule.PriceExclusive, Btw = new Btw { Card = bookingRule.Btw.Card, Price = bookingRule.Btw.Price } });
                    }
                }

                line++;
                glTransaction.Add(bookingRuleLine);
            }

            foreach (var BtwCode in BtwCodes)
            {
                XElement btwLines = CreateGlTransactionLineMDLVat(BtwCode.Value, booking);

                glTransaction.Add(btwLines);
            }

            return glTransaction;
        }
    }
}
