/*
 * Writes bookings and relations as semicolon-separated CSV text. DoBookingService formats each
 * booking right away, in the sales or purchase layout, and keeps the text. CreateFile puts a fixed
 * eleven-column header in front of those chunks and returns them as UTF-8 bytes, while
 * CreateRelationFile builds a separate relation list from the relations passed in. Text fields go
 * through CreateFormattedValue, and amounts are written unquoted with a point as the decimal
 * separator. Each booking gives a total line, then one line per rule, or two lines when the rule's
 * VAT amount is not zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using ClosedXML.Excel;

namespace AccountancyBookingLibrary.Services.FileService
{
    internal class AfasFileService : BookingService, IFileService, IRelationService
    {
        #region private_fields
        /// <summary>
        /// Holds one CSV chunk per booking, several lines each, in booking order; CreateFile
        /// inserts the header line at index 0.
        /// </summary>
        private readonly List<string> Bookings = new List<string>();
        #endregion

        #region constructor
        /// <summary>
        /// The amount check on booking rules is switched on only when bookingService is true;
        /// CreateRelationFile never reads booking rules.
        /// </summary>
        public AfasFileService(bool bookingService = true)
        {
            Name = SoftwareService.Afas_CSV_FileService;

            if (bookingService)
            {
                Validation.EnableAmountBookingRule();
            }
        }



        #endregion
        #region private_methods
        /// <summary>
        /// Quotes the value, doubling any quote in it, and appends the field separator. A null
        /// value gives an empty quoted field.
        /// </summary>
        private string CreateFormattedValue(object value)
        {
            return string.Format("\"{0}\";", value?.ToString().Replace("\"", "\"\""));
        }
        /// <summary>
        /// Purchase layout, matched to the header columns. The total line leaves the account empty
        /// and puts the relation code under Deb/Cre nr and the invoice date under both date
        /// columns. It then writes 0 as debit, the invoice total as credit, an empty VAT code and 0
        /// as Aantal. Each rule line has the ledger as account, an empty relation column, its net
        /// price as debit, 0 as credit, its VAT code and its Amount under Aantal.
        /// </summary>
        private string FileFormatPurchase(Booking booking)
        {
            StringBuilder purchase = new StringBuilder();

            string relationnumber = CreateFormattedValue(booking.Relation.Code);
            string orderDate = CreateFormattedValue(String.Format("{0:dd-MM-yyyy}", booking.InvoiceDate.Value));
            string invoicenumber = CreateFormattedValue(booking.InvoiceNumber);
            string descr = CreateFormattedValue(booking.Description);

            // ToString follows the current culture, so the Replace turns a decimal comma into a
            // point: 121,00 becomes 121.00. Amounts are left unquoted, unlike text fields.
            purchase.AppendFormat("\"\";" + "{0}{1}{2}\"\";" + "{3}{4}{5};" + "{6};" + "\"\";" + "{7};\r\n", relationnumber, orderDate, orderDate,invoicenumber,descr,0,booking.InvoicePrice.Value.ToString().Replace(",", "."),0);
            foreach (var bookingRule in booking.BookingRules)
            {
                string price = bookingRule.Amount.Value.ToString().Replace(",", ".");
                string taxcode = CreateFormattedValue(bookingRule.Btw?.Code);

                // A rule with a VAT amount other than zero gets a second line that books that
                // amount with the VAT card as the account; every other rule gets only the net
                // line.
                if (bookingRule.Btw != null && bookingRule.Btw.Price != 0)
                {
                    // Factuur regel excl. btw
                    purchase.AppendFormat("{0}\"\";" + "{1}{2}\"\";" + "{3}{4}{5};" + "{6};" + "{7}{8};\r\n", CreateFormattedValue(bookingRule.Ledger), orderDate, orderDate, invoicenumber, descr, bookingRule.PriceExclusive.Value.ToString().Replace(",", "."), 0, taxcode, price);
                    // Factuur regel in columm btw
                    purchase.AppendFormat("\"{0}\";" + "\"\";" + "{1}{2}\"\";" + "{3}{4}{5};" + "{6};" + "{7}{8};\r\n",bookingRule.Btw.Card, orderDate, orderDate, invoicenumber, descr, bookingRule.Btw.Price.Value.ToString().Replace(",", "."), 0, taxcode, price);
                }
                else
                {
                    purchase.AppendFormat("{0}\"\";" + "{1}{2}\"\";" + "{3}{4}{5};" + "{6};" + "{7}{8};\r\n", CreateFormattedValue(bookingRule.Ledger), orderDate, orderDate, invoicenumber, descr, bookingRule.PriceExclusive.Value.ToString().Replace(",", "."), 0, taxcode, price);
                }

            }

            return purchase.ToString();
        }
        /// <summary>
        /// The sales layout is the purchase layout with debit and credit swapped: the invoice total
        /// goes to debit, and rule net prices and VAT amounts go to credit. The total line's
        /// description is the relation name, a space and the invoice number instead of the booking
        /// description.
        /// </summary>
        private string FileFormatSales(Booking booking)
        {
            StringBuilder sales = new StringBuilder();
            string relationnumber = CreateFormattedValue(booking.Relation.Code);
            string orderDate = CreateFormattedValue(string.Format("{0:dd-MM-yyyy}", booking.InvoiceDate.Value));
            string invoicenumber = CreateFormattedValue(booking.InvoiceNumber);
            string text = CreateFormattedValue(booking.Relation.Name + " "  +  booking.InvoiceNumber);
            string descr = CreateFormattedValue(booking.Description);

            sales.AppendFormat("\"\";" + "{0}{1}{2}\"\";" + "{3}{4}{5};" + "{6};" + "\"\";" + "{7};\r\n", relationnumber, orderDate, orderDate, invoicenumber, text, booking.InvoicePrice.Value.ToString().Replace(",", "."), 0, 0);
            foreach (var bookingRule in booking.BookingRules)
            {
                string price = bookingRule.Amount.Value.ToString().Replace(",", ".");
                string taxcode = CreateFormattedValue(bookingRule.Btw?.Code);

                if (bookingRule.Btw != null && bookingRule.Btw.Price != 0)
                {
                    // Factuur regel excl. btw
                    sales.AppendFormat("{0}\"\";" + "{1}{2}\"\";" + "{3}{4}{5};" + "{6};" + "{7}{8};\r\n", CreateFormattedValue(bookingRule.Ledger), orderDate, orderDate, invoicenumber, descr, 0, bookingRule.PriceExclusive.Value.ToString().Replace(",", "."), taxcode, price);
                    // Factuur regel in columm btw
                    sales.AppendFormat("\"{0}\";" + "\"\";" + "{1}{2}\"\";" + "{3}{4}{5};" + "{6};" + "{7}{8};\r\n",bookingRule.Btw.Card, orderDate, orderDate, invoicenumber, descr, 0, bookingRule.Btw.Price.Value.ToString().Replace(",", "."), taxcode, price);
                }
                else
                {
                    sales.AppendFormat("{0}\"\";" + "{1}{2}\"\";" + "{3}{4}{5};" + "{6};" + "{7}{8};\r\n", CreateFormattedValue(bookingRule.Ledger), orderDate, orderDate, invoicenumber, descr, 0, bookingRule.PriceExclusive.Value.ToString().Replace(",", "."), taxcode, price);
                }

            }
            return sales.ToString();
        }
        #endregion

        /// <summary>
        /// Returns the header followed by every formatted booking. Each header name ends in a
        /// separator, like the data lines.
        /// </summary>
        public FileResult CreateFile()
        {
            var returnValue = new FileResult();
            returnValue.Valid = true;


            try
            {
                switch (BookingType)
                {
                    case BookingType.Sales:
                        returnValue.FileName = "Verkoop";
                        break;
                    case BookingType.Purchase:
                        returnValue.FileName = "Inkoop";
                        break;
                }
                returnValue.FileExtension = "csv";

                var csv = new StringBuilder();

                var header = new List<string>
                {
                    "Rekeningnummer",
                    "Deb/Cre nr",
                    "Datum boeking",
                    "Boekstukdatum",
                    "Boekstuknummer",
                    "Factuurnummer",
                    "Omschrijving boeking",
                    "Bedrag debet",
                    "Bedrag credit",
                    "BTW-Code",
                    "Aantal"
                };
                foreach (var h in header)
                {
                    csv.Append(CreateFormattedValue(h));
                }


                csv.Append("\r\n");


                // Placing the header at index 0 of Bookings makes string.Concat emit it first; the
                // header stays in the list afterwards.
                Bookings.Insert(0, csv.ToString());


                // Encodes as UTF-8 without a byte order mark; any exception before this point
                // gives an invalid result with a generic message instead.
                returnValue.Bytes = Encoding.UTF8.GetBytes(string.Concat(Bookings));
            }
            catch (Exception e)
            {
                returnValue.Valid = false;
                returnValue.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }

            return returnValue;
        }


        /// <summary>
        /// Formats the booking at once with the layout for the current booking type; any other type
        /// adds nothing, and the Result is always valid.
        /// </summary>
        protected override Task<Result> DoBookingService(Booking booking)
        {
            var result = new Result();
            result.Valid = true;

            switch (BookingType)
            {
                case BookingType.Sales:
                    Bookings.Add(FileFormatSales(booking));
                    break;
                case BookingType.Purchase:
                    Bookings.Add(FileFormatPurchase(booking));
                    break;
            }

            return Task.FromResult(result);
        }
        /// <summary>
        /// Builds the relation CSV in one pass and returns a completed task: a fixed header, then
        /// one row per relation in list order, so an empty list gives only the header. Street and
        /// HouseNumber share the Adres column, joined by a space.
        /// </summary>
        public Task<FileResult> CreateRelationFile(List<Relation> relations)
        {
            var returnValue = new FileResult();
            returnValue.Valid = true;
            returnValue.FileExtension = "csv";
            var files = new List<string>();
            switch (BookingType)
            {
                case BookingType.Sales:
                    returnValue.FileName = "Afas-deb";
                    break;
                case BookingType.Purchase:
                    returnValue.FileName = "Afas-cred";
                    break;
            }
            try
            {
                files.Add("\"Relatienummer\";\"Bedrijfsnaam\";\"Adres\";\"Postcode\";\"Plaats\";\"Zoekcode\";\"Telefoon\";\"Fax\";\"Banknummer\";\"BTW-Nummer\";\"Land\";\r\n");
                string file = string.Empty;
                foreach (Relation relation in relations)
                {
                    // file is reassigned, not appended to, at the start of each relation, so each
                    // list entry holds exactly one row.
                    file = CreateFormattedValue(relation.Code) + CreateFormattedValue(relation.Name) + CreateFormattedValue(relation.Street + " " + relation.HouseNumber);
                    file += CreateFormattedValue(relation.ZipCode) + CreateFormattedValue(relation.City) + CreateFormattedValue(relation.SearchCode);
                    // The IBAN is written under the "Banknummer" column. Each row ends in a
                    // separator, as the header does.
                    file += CreateFormattedValue(relation.Telephone) + CreateFormattedValue(relation.Fax) + CreateFormattedValue(relation.Iban) + CreateFormattedValue(relation.VatNumber) + CreateFormattedValue(relation.Country) + "\r\n";
                    files.Add(file);
                }
                returnValue.Bytes = Encoding.UTF8.GetBytes(string.Concat(files));
            }
            catch (Exception e)
            {
                // Any exception, such as one caused by a null entry in the list, gives an invalid
                // result with one generic message.
                returnValue.Valid = false;
                returnValue.Errors.Add("Er is iets fout gegaan bij aanmaken van klantenbestand");
            }

            return Task.FromResult(returnValue);
        }
    }

}
