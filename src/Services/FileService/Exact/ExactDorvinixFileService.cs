using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using System.Text;

namespace AccountancyBookingLibrary.Services.FileService.Exact
{
    internal class ExactDorvinixFileService : ExactFileService, IFileService
    {
        public ExactDorvinixFileService() : base(true)
        {
            Name = SoftwareService.Exact_Dorvinix_CSV_FileService;
            // Fields are written by position, so every empty field still needs its separator, and
            // a missing or extra separator shifts all later fields.
            Separator = ";";
        }

        protected override string FileFormatPurchase(Booking booking)
        {
            // Purchase files reuse the sales layout and differ only in the "I" journal marker in
            // field 3.
            return CreateCSVPurchaseDorvinix(booking);
        }

        /// <summary>
        /// Writes one header line, then one detail line per booking rule, in the order of
        /// booking.BookingRules. A booking without rules yields only the header.
        /// </summary>
        protected string CreateCSVPurchaseDorvinix(Booking booking)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(CreatePurchaseHeaderLine(booking));

            foreach (BookingRule rule in booking.BookingRules)
            {
                sb.Append(CreatePurchaseBookingLineWithoutBTW(booking, rule));
            }


            return sb.ToString();
        }
        /// <summary>
        /// Builds one detail line for a rule. The VAT amount is not written here; only the VAT code
        /// in field 11 ties the line to a rate.
        /// </summary>
        protected string CreatePurchaseBookingLineWithoutBTW(Booking booking, BookingRule bookingRule)
        {
            var sbInvoiceLine = new StringBuilder();

            // 1 - Stuknummer 	Numeriek veld (8) met de waarde "1"
            // 2 - Rekeningnummer Alfanumeriek veld (8) met geldige waarde
            // 3 - Journaalcode Alfanumeriek veld (3) met geldige waarde
            sbInvoiceLine.Append("1" + Separator + string.Format("\"I\"{0}\"{1}\"{2}\"{3}\"{4}",
                Separator, booking.CustomerCard, Separator, this.Period, Separator) + Quotes + Separator);

            // 4 - Factuurnummer Alfanumeriek veld (20)
            sbInvoiceLine.Append(@"""" + booking.BookNumber?.Replace(@"""", @"""""") + @"""" + Separator);

            // 5 - Omschrijving Alfanumeriek veld (30)
            sbInvoiceLine.Append(@"""" + booking.Description?.Replace(@"""", @"""""") + @"""" + Separator);

            // 6 - Factuurdatum Datumveld DDMMYY (geldige periode/dagboek)
            sbInvoiceLine.Append(string.Format(@"""{0:ddMMyy}""{1}""{2}""{3}{4}{5}", booking.InvoiceDate, Separator, bookingRule.Ledger, Separator, Quotes, Separator) + Quotes + Separator);

            // 7 - Toeslagnummer Alfanumeriek veld (8), te gebruiken bij korting/toeslagfacturen, toe te kennen door Dorvinix
            sbInvoiceLine.Append(Quotes + Separator);

            // 8 - Nettobedrag Numeriek veld (15), exclusief BTW/extra heffingen, maar incl. toeslagbedrag en exclusief kortingsbedrag
            sbInvoiceLine.Append(bookingRule.PriceExclusive.ToString().Replace(",", ".") + Separator);

            // 9 - Toeslagbedrag 	Numeriek veld (15)
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + Separator);

            // 10 - Kortingsbedrag Numeriek veld (15), maximaal 2 decimalen
            sbInvoiceLine.Append(Quotes + Separator + "0" + Separator);

            // 11 - BTW-code 	Alfanumeriek veld (2), conform lijst BTW tarieven
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + @"""" + bookingRule.Btw.Card + @"""" + Separator);

            // 12 - Extra heffingscode 	Alfanumeriek veld (4), conform lijst extra heffingen; indien CO2-heffing dan leeg
            sbInvoiceLine.Append(string.Format("{0}{1}{2}{3}{4}{5}", null, Separator, Quotes, Separator, Quotes, Separator) + Quotes + Separator + "0" + Separator);

            // 13 - Eurobedrag 	Numeriek veld (15), exclusief BTW
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + bookingRule.Amount.ToString().Replace(",", ".") + Separator);

            //14 - Valutabedrag 	Numeriek veld (15)
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + Quotes + Separator);

            //15 - Valutacode 	Alfanumeriek veld (3)
            sbInvoiceLine.Append(Quotes + Separator + "0" + Separator + "0" + Separator + "0" + Separator + "0" + Separator);

            //16 - Valutaconversiefactor 	Numeriek veld (8)
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes + "\r\n");

            // Each line ends in CRLF, so lines can be concatenated straight after the header
            // without extra separators.
            return sbInvoiceLine.ToString();
        }

        protected override string FileFormatSales(Booking booking)
        {
            // Sales lines differ from purchase lines only in the "V" marker in field 3.
            return CreateCSVSalesDorvinix(booking);
        }

        /// <summary>
        /// Same shape as the purchase file: header first, then one line per rule.
        /// </summary>
        protected string CreateCSVSalesDorvinix(Booking booking)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(CreateSalesHeaderLine(booking));

            foreach (BookingRule rule in booking.BookingRules)
            {
                sb.Append(CreateSalesBookingLineWithoutBTW(booking, rule));
            }


            return sb.ToString();
        }

        /// <summary>
        /// Amounts are formatted with the current culture and then any comma is replaced by a
        /// point. For example 12,50 becomes 12.50. A culture that writes thousands separators would
        /// still put a grouping mark into the number.
        /// </summary>
        protected string CreateSalesBookingLineWithoutBTW(Booking booking, BookingRule bookingRule)
        {
            var sbInvoiceLine = new StringBuilder();

            // 1 - Stuknummer 	Numeriek veld (8) met de waarde "1"
            // 2 - Rekeningnummer Alfanumeriek veld (8) met geldige waarde
            // 3 - Journaalcode Alfanumeriek veld (3) met geldige waarde
            sbInvoiceLine.Append("1" + Separator + string.Format("\"V\"{0}\"{1}\"{2}\"{3}\"{4}",
                Separator, booking.CustomerCard, Separator , this.Period, Separator) + Quotes + Separator);

            // 4 - Factuurnummer Alfanumeriek veld (20)
            sbInvoiceLine.Append(@"""" + booking.BookNumber?.Replace(@"""", @"""""") + @"""" + Separator);

            // 5 - Omschrijving Alfanumeriek veld (30)
            sbInvoiceLine.Append(@"""" + booking.Description?.Replace(@"""", @"""""") + @"""" + Separator);

            // 6 - Factuurdatum Datumveld DDMMYY (geldige periode/dagboek)
            sbInvoiceLine.Append(string.Format(@"""{0:ddMMyy}""{1}""{2}""{3}{4}{5}", booking.InvoiceDate, Separator, bookingRule.Ledger, Separator, Quotes, Separator) + Quotes + Separator);

            // 7 - Toeslagnummer Alfanumeriek veld (8), te gebruiken bij korting/toeslagfacturen, toe te kennen door Dorvinix
            sbInvoiceLine.Append(Quotes + Separator);

            // 8 - Nettobedrag Numeriek veld (15), exclusief BTW/extra heffingen, maar incl. toeslagbedrag en exclusief kortingsbedrag
            sbInvoiceLine.Append(bookingRule.PriceExclusive.ToString().Replace(",", ".") + Separator);

            // 9 - Toeslagbedrag 	Numeriek veld (15)
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + Separator);

            // 10 - Kortingsbedrag Numeriek veld (15), maximaal 2 decimalen
            sbInvoiceLine.Append(Quotes + Separator + "0" + Separator);

            // 11 - BTW-code 	Alfanumeriek veld (2), conform lijst BTW tarieven
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + @"""" + bookingRule.Btw.Card + @"""" + Separator);

            // 12 - Extra heffingscode 	Alfanumeriek veld (4), conform lijst extra heffingen; indien CO2-heffing dan leeg
            sbInvoiceLine.Append(string.Format("{0}{1}{2}{3}{4}{5}", null, Separator, Quotes, Separator, Quotes, Separator) + Quotes + Separator + "0" + Separator);

            // 13 - Eurobedrag 	Numeriek veld (15), exclusief BTW
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + bookingRule.Amount.ToString().Replace(",", ".") + Separator);

            //14 - Valutabedrag 	Numeriek veld (15)
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + Quotes + Separator);

            //15 - Valutacode 	Alfanumeriek veld (3)
            sbInvoiceLine.Append(Quotes + Separator + "0" + Separator + "0" + Separator + "0" + Separator + "0" + Separator);

            //16 - Valutaconversiefactor 	Numeriek veld (8)
            sbInvoiceLine.Append(Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes + "\r\n");

            return sbInvoiceLine.ToString();
        }

    }
}
