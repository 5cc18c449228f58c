/*
 * Builds an Exact Online XML import of general-ledger transactions. Each booking passed to
 * DoBookingService becomes one GLTransaction element, and CreateGlTransaction fills it with a
 * counter line for the invoice total, one line per booking rule and, when enabled, one VAT line
 * per VAT card. These elements are kept in GLTransactions until CreateFile wraps them all in an
 * eExact root and returns them as UTF-8 bytes. SetPeriod has to run before bookings are handled,
 * because the period is read while each transaction is built. The Date, FinYear, FinPeriod and
 * Description properties are reset for each transaction and shared by all of its line builders.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Services.FileService.ExactOnline
{  
    internal class ExactOnlineFileService : BookingService, IFileService, IHasPeriod
    {
        /// <summary>
        /// Decides whether rule lines get a cost center and whether VAT lines are written; it is
        /// set once, in a constructor.
        /// </summary>
        private readonly ExactOnlineFileServiceConfig _Config;

        /// <summary>
        /// These four are set at the start of CreateGlTransaction and reused in every line of that
        /// transaction, so the line builders must only run after it. Adding an element that already
        /// has a parent adds a copy, so each line gets its own.
        /// </summary>
        protected XElement Date { get; set; }
        protected XElement FinYear { get; set; }
        protected XElement FinPeriod { get; set; }
        protected XElement Description { get; set; }
        /// <summary>
        /// Financial period written into the FinPeriod number attribute of every transaction built
        /// after SetPeriod.
        /// </summary>
        protected int? Period;
        /// <summary>
        /// Collects one entry per handled booking, in order, until CreateFile writes them; nothing
        /// in this class clears it.
        /// </summary>
        protected List<XElement> GLTransactions = new List<XElement>();

        /// <summary>
        /// UseVatLine is fixed to true here; only the cost center choice comes from the caller.
        /// </summary>
        public ExactOnlineFileService(bool exportByProjectRace)
        {
            Name = SoftwareService.ExactOnline_XML_FileService;
            Validation.EnableDescription();
            Validation.EnableCustomerCard();
            Validation.EnableAmountBookingRule();
            Validation.EnableRelationCity();
            Validation.EnableRelationCountry();
            Validation.EnableRelationSearchCode();
            Validation.EnableRelationStreet();
            Validation.EnableJournalCode();
            _Config = new ExactOnlineFileServiceConfig();
            _Config.ExportByProjectRace = exportByProjectRace;
            _Config.UseVatLine = true;
        }

        /// <summary>
        /// Takes the given config as it is, so its own UseVatLine and ExportByProjectRace decide
        /// the output.
        /// </summary>
        public ExactOnlineFileService(ExactOnlineFileServiceConfig config)
        {
            Name = SoftwareService.ExactOnline_XML_FileService;
            Validation.EnableDescription();
            Validation.EnableCustomerCard();
            Validation.EnableAmountBookingRule();
            Validation.EnableRelationCity();
            Validation.EnableRelationCountry();
            Validation.EnableRelationSearchCode();
            Validation.EnableRelationStreet();
            Validation.EnableJournalCode();
            _Config = config;
        }

        protected virtual XElement FileFormatPurchase(Booking booking)
        {
            // Purchase bookings are relative, so they must be flipped
            var flip = -1;
            // The caller's total is flipped for the build and flipped back after it, so handling
            // the same booking object twice gives the same transaction.
            booking.InvoicePrice = booking.InvoicePrice * flip;
            XElement transaction = CreateGlTransaction(booking);
            booking.InvoicePrice = booking.InvoicePrice * flip;

            return transaction;
        }

        protected virtual XElement FileFormatSales(Booking booking)
        {
            // Sales keeps the booking total positive on the counter line; the rule amounts are
            // negated inside CreateGlTransaction instead.
            return CreateGlTransaction(booking);
        }
  
        public FileResult CreateFile()
        {
            // Starts valid; only an exception in the build below turns it invalid.
            var result = new FileResult();
            result.Valid = true;
            try
            {
                XNamespace xsd = "http://www.w3.org/2001/XMLSchema";
                XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

                // Booking types other than Sales and Purchase leave FileName unset.
                switch (BookingType)
                {
                    case BookingType.Sales:
                        result.FileName = "ExactOnlineVk";
                        break;
                    case BookingType.Purchase:
                        result.FileName = "ExactOnlineIk";
                        break;
                }

                result.FileExtension = "xml";

                XDocument xmlDoc = new XDocument();
                xmlDoc.Declaration = new XDeclaration("1.0", "utf-8", null);

                // The two namespaces are only declared as prefixes on the root; no element is
                // placed in them.
                var root = new XElement("eExact",
                   new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                   new XAttribute(XNamespace.Xmlns + "xsd", xsd));

                var glTransactions = new XElement("GLTransactions");
                // A null entry, left by a booking of another type in DoBookingService, is ignored
                // by Add.
                foreach (var glTransaction in GLTransactions)
                {
                    glTransactions.Add(glTransaction);
                }

                root.Add(glTransactions);
                xmlDoc.Add(root);
                // XDocument.ToString leaves the declaration out, so a plain one is written by hand
                // in front of the content.
                var xmlContent = @"<?xml version=""1.0""?>" + "\r\n" + xmlDoc.ToString() ;
                result.Bytes = System.Text.Encoding.UTF8.GetBytes(xmlContent);
            }
            catch (Exception)
            {
                result.Valid = false;
                // Any exception in the build ends here with this one general message, and Bytes
                // stays unset because it is assigned last.
                result.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }
            return result;
        }

        /// <summary>
        /// The returned result is always valid; an exception thrown while building the transaction
        /// is not caught here and reaches the caller.
        /// </summary>
        protected override Task<Result> DoBookingService(Booking booking)
        {
            var result = new Result();
            result.Valid = true;

            XElement glTransaction = null;
            switch (BookingType)
            {
                case BookingType.Sales:
                    glTransaction = FileFormatSales(booking);
                    break;
                case BookingType.Purchase:
                    glTransaction = FileFormatPurchase(booking);
                    break;
            }
            GLTransactions.Add(glTransaction);

            return Task.FromResult(result);
        }

        /// <summary>
        /// Must run before bookings are handled; transactions that are already built keep the
        /// period they were built with.
        /// </summary>
        public void SetPeriod(int? period)
        {
            Period = period;
        }

        /// <summary>
        /// Writes the date as year, month and day joined by dashes, with no time part.
        /// </summary>
        protected static XElement CreateDate(DateTime invoiceDate)
        {
            return new XElement("Date",
             string.Format("{0:yyyy-MM-dd}", invoiceDate));
        }

        protected static XElement CreateJournal(string journalCode)
        {
            return new XElement("Journal",
                new XAttribute("code", journalCode));
        }

        protected static XElement CreateFinYear(int year)
        {
            return new XElement("FinYear",
               new XAttribute("number", year));
        }

        /// <summary>
        /// A null period cannot be written, since XAttribute throws on a null value. DateStart and
        /// DateEnd both get the default DateTime value rather than real period bounds.
        /// </summary>
        protected static XElement CreateFinPeriod(int? period)
        {
            var finPeriod = new XElement("FinPeriod",
               new XAttribute("number", period));

            var notDefined = string.Format("{0:yyyy-MM-dd}", new DateTime());
            finPeriod.Add(new XElement("DateStart", notDefined));
            finPeriod.Add(new XElement("DateEnd", notDefined));

            return finPeriod;
        }

        /// <summary>
        /// Writes the booking's relation as the account. An empty telephone, language or postal
        /// code gives an empty element, Fax is always empty and AddressNo is always 1.
        /// </summary>
        protected static XElement CreateAccount(Relation relation)
        {
            var Account = new XElement("Account",
                new XAttribute("code", relation.Code),
                new XAttribute("searchcode", relation.SearchCode));

            Account.Add(new XElement("Name", relation.Name));
            Account.Add(string.IsNullOrEmpty(relation.Telephone) ? new XElement("Phone") : new XElement("Phone", relation.Telephone));
            Account.Add(new XElement("Fax"));
            Account.Add(string.IsNullOrEmpty(relation.Language) ? new XElement("Language") : new XElement("Language", new XAttribute("code", relation.Language)));

            var address = new XElement("Address",
                new XAttribute("default", "true"));
            address.Add(new XElement("AddressLine1", relation.Street));
            address.Add(new XElement("AddressNo", "1"));
            address.Add(string.IsNullOrEmpty(relation.ZipCode) ? new XElement("PostalCode") : new XElement("PostalCode", relation.ZipCode));
            address.Add(new XElement("City", relation.City));
            address.Add(new XElement("Country", new XAttribute("code", relation.Country)));
            Account.Add(address);

            // A bank account with EUR currency is written only when an IBAN is present.
            if (!string.IsNullOrEmpty(relation.Iban))
            {
                var bankAccount = new XElement("BankAccount",
                    new XAttribute("code", relation.Iban),
                    new XAttribute("default", "true"));
                bankAccount.Add(new XElement("Currency", new XAttribute("code", "EUR")));
                bankAccount.Add(new XElement("BICCode", relation.Bic));
                bankAccount.Add(new XElement("IBAN", relation.Iban));
                Account.Add(bankAccount);
            }


            Account.Add(new XElement("VATNumber", relation.VatNumber));
            Account.Add(new XElement("ChamberOfCommerce", relation.Kvk));

            return Account;
        }

        protected static XElement CreateDescription(string description)
        {
            return new XElement("Description",
                description);
        }

        protected static XElement CreateGLAccount(string ledger)
        {
            return new XElement("GLAccount",
                new XAttribute("code", ledger));
        }

        protected static XElement CreateReference(string invoiceNumber)
        {
            var references = new XElement("References");
            references.Add(new XElement("YourRef", invoiceNumber));
            return references;
        }

        protected static XElement CreateQuantity(decimal quantity)
        {
            return new XElement("Quantity", quantity);
        }

        static XElement CreateAmount(decimal value, decimal VatBaseAmount)
        {
            var amountElement = new XElement("Amount");
            amountElement.Add(new XElement("Currency", new XAttribute("code", "EUR")));
            amountElement.Add(new XElement("Value", value));
            amountElement.Add(new XElement("VATBaseAmount", VatBaseAmount));

            return amountElement;
        }

        /// <summary>
        /// With btw true the value is the VAT price, otherwise the exclusive price. The base amount
        /// is the exclusive price in both cases. A rule without Btw gets no VAT element.
        /// </summary>
        static XElement CreateAmountBookingRule(BookingRule br, bool btw = false)
        {
            var amountElement = new XElement("Amount");
            amountElement.Add(new XElement("Currency", new XAttribute("code", "EUR")));
            amountElement.Add(new XElement("Value", !btw ? br.PriceExclusive.Value : br.Btw.Price));
            // Add ignores null, so a rule without Btw just has no VAT element; called with btw
            // true, the rule needs a Btw.
            amountElement.Add(br.Btw != null ? new XElement("VAT", new XAttribute("code", br.Btw.Code)) : null);
            amountElement.Add(new XElement("VATBaseAmount", br.PriceExclusive.Value));

            return amountElement;
        }

        /// <summary>
        /// The counter line, numbered 0, books the whole invoice price on the customer card and
        /// uses the same amount as its VAT base. For purchases this price arrives negated from
        /// FileFormatPurchase.
        /// </summary>
        XElement CreateGlTransactionLineZero(Booking booking)
        {
            var gltransactionline = new XElement("GLTransactionLine",
                 new XAttribute("line", 0));

            gltransactionline.Add(Date);
            gltransactionline.Add(FinYear);
            gltransactionline.Add(FinPeriod);
            gltransactionline.Add(CreateGLAccount(booking.CustomerCard));
            gltransactionline.Add(Description);
            gltransactionline.Add(CreateAmount(booking.InvoicePrice.Value, booking.InvoicePrice.Value));

            gltransactionline.Add(CreateReference(booking.InvoiceNumber));
            return gltransactionline;
        }

        /// <summary>
        /// Books one rule on its own ledger, with its Amount as the quantity and its exclusive
        /// price as the value.
        /// </summary>
        XElement CreateGlTransactionLineBookingRule(BookingRule bookingRule, int line)
        {
            var gltransactionline = new XElement("GLTransactionLine",
                 new XAttribute("line", line));

            gltransactionline.Add(Date);
            gltransactionline.Add(FinYear);
            gltransactionline.Add(FinPeriod);
            gltransactionline.Add(CreateGLAccount(bookingRule.Ledger));
            gltransactionline.Add(Description);

            // A cost center is added only when the config asks for it and the rule has a project
            // code.
            if (_Config.ExportByProjectRace && !string.IsNullOrEmpty(bookingRule.ProjectCode))
            {
                var costAccount = new XElement("Costcenter", new XAttribute("code", bookingRule.ProjectCode));
                costAccount.Add(new XElement("Description", bookingRule.ProjectDescription));

                gltransactionline.Add(costAccount);
            }
        
            gltransactionline.Add(CreateQuantity(bookingRule.Amount.Value));
            gltransactionline.Add(CreateAmountBookingRule(bookingRule));

            return gltransactionline;
        }


        /// <summary>
        /// Every VAT line carries the number 9999. VATType is A for sales and O for any other type.
        /// The line books the grouped VAT price on the VAT card's account, with the grouped
        /// exclusive price as its base.
        /// </summary>
        XElement CreateGlTransactionLineBTW(BookingRule bookingRule)
        {
            var gltransactionline = new XElement("GLTransactionLine",
                 new XAttribute("line", 9999));

            gltransactionline.Add(Date);

            string vatType = "O";
            if (BookingType == BookingType.Sales)
            {
                vatType = "A";
            }
            gltransactionline.Add(new XElement("VATType", vatType));
            gltransactionline.Add(FinYear);
            gltransactionline.Add(FinPeriod);
            gltransactionline.Add(CreateGLAccount(bookingRule.Btw.Card));
            gltransactionline.Add(Description);

            gltransactionline.Add(CreateAmountBookingRule(bookingRule, true));

            return gltransactionline;
        }

        XElement CreateGlTransaction(Booking booking)
        {
            var flip = -1;
            var gltransaction = new XElement("GLTransaction",
                  new XAttribute("entry", booking.InvoiceNumber));

            // InvoiceDate must have a value. These shared elements are set here before any line
            // builder reads them.
            Date = CreateDate(booking.InvoiceDate.Value);
            FinYear = CreateFinYear(booking.InvoiceDate.Value.Year);
            FinPeriod = CreateFinPeriod(Period);
            Description = CreateDescription(booking.Description);

            // The journal, year, period and account head the transaction, and its lines follow
            // them.
            gltransaction.Add(CreateJournal(booking.JournalCode));
            gltransaction.Add(FinYear);
            gltransaction.Add(FinPeriod);
            gltransaction.Add(CreateAccount(booking.Relation));

            var gltransactionline = CreateGlTransactionLineZero(booking);
            gltransaction.Add(gltransactionline);

            // Hold a count for the line number
            int countLine = 1;

            // VAT totals are grouped by Btw.Card. A copy of the first rule of each group is stored
            // as the group total and then added to, so the caller's rules keep their own amounts.
            // For example, rules of 100 and 50 on one card give a total of 150.
            Dictionary<string, BookingRule> bookingBTW = new Dictionary<string, BookingRule>();
            foreach (var bookingRule in booking.BookingRules)
            {
                // For sales, the rule's own PriceExclusive and Btw.Price are negated in place, so
                // the caller's rules still hold the negated amounts after this call.
                if (this.BookingType == BookingType.Sales)
                {
                    bookingRule.PriceExclusive = bookingRule.PriceExclusive * flip;
                }
                // Built after the sign change, so the line shows the negated price for sales.
                var gltransactionlineNew = CreateGlTransactionLineBookingRule(bookingRule, countLine);
                // A rule without Btw still gets its line, without a VAT code.
                if (bookingRule.Btw != null)
                {
                    if (this.BookingType == BookingType.Sales)
                    {
                        bookingRule.Btw.Price = bookingRule.Btw.Price * flip;
                    }
                    if (bookingBTW.ContainsKey(bookingRule.Btw.Card))
                    {
                        bookingBTW[bookingRule.Btw.Card].PriceExclusive = bookingBTW[bookingRule.Btw.Card].PriceExclusive + bookingRule.PriceExclusive;
                        bookingBTW[bookingRule.Btw.Card].Btw.Price = bookingBTW[bookingRule.Btw.Card].Btw.Price + bookingRule.Btw.Price;
                    }
                    else
                    {
                        bookingBTW.Add(bookingRule.Btw.Card, new BookingRule { PriceExclusive = bookingRule.PriceExclusive, Btw = new Btw { Card = bookingRule.Btw.Card, Code = bookingRule.Btw.Code, Price = bookingRule.Btw.Price } });
                    }
                }

                // Rules are numbered 1, 2, 3 and so on in order, whether or not they carry VAT.
                countLine += 1;
                gltransaction.Add(gltransactionlineNew);
            }

            // With UseVatLine off, no VAT lines are written, though the rule lines still carry
            // their VAT code.
            if (_Config.UseVatLine)
            {
                foreach (var item in bookingBTW)
                {
                    gltransaction.Add(CreateGlTransactionLineBTW(item.Value));
                }
            }

            return gltransaction;
        }
    }
}
