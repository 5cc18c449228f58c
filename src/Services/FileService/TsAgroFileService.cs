/*
 * Builds TS Agro mutation files: comma-separated records with quoted text fields and no header
 * line. DoBookingService formats each booking by BookingType into a record numbered 0 for the
 * invoice total, followed by records numbered from 1 for each booking rule, and stores that text
 * in Bookings. CreateFile joins all stored text into UTF-8 bytes. The value given to SetPeriod is
 * copied into each record when the booking is formatted, so it must be set before the bookings it
 * belongs to. CreateRelationFile writes a separate relation file from the list passed in.
 */
namespace AccountancyBookingLibrary.Services.FileService
{
    using AccountancyBookingLibrary.Entities;
    using AccountancyBookingLibrary.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// The TS Agro file service.
    /// </summary>
    internal class TsAgroFileService : BookingService, IFileService, IRelationService, IHasPeriod
    {
        /// <summary>
        /// The period number.
        /// </summary>
        private int? Period;

        /// <summary>
        /// The quotes.
        /// </summary>
        private readonly string quotes = "\"\"";

        /// <summary>
        /// The bookings.
        /// </summary>
        private readonly List<string> Bookings = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="TsAgroFileService"/> class.
        /// </summary>
        /// <param name="bookingService">
        /// Whether the service is used for bookings.
        /// </param>
        public TsAgroFileService(bool bookingService = true)
        {
            this.Name = SoftwareService.TsAgro_CSV_FileService;

            // Passing false skips all validation setup, and only Name is set.
            if (bookingService)
            {
                // Rule lines write bookingrule.Amount and CustomerCard unguarded, so these
                // validations must run before booking. A rule without VAT is written with 0 VAT.
                this.Validation.EnableCustomerCard();
                this.Validation.EnableAmountBookingRule();
                this.Validation.EnableBookNumber();
                this.Validation.EnableAmountBookingRule();
            }
        }

        /// <summary>
        /// The file format purchase.
        /// </summary>
        /// <param name="booking">
        /// The booking.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string FileFormatPurchase(Booking booking)
        {
            StringBuilder sb = new StringBuilder();
            // The purchase invoice record has line number 0 and type "I", with the date as ddMMyy.
            // Amounts are formatted in the current culture and commas are then replaced by dots,
            // so 121,5 under a comma culture becomes 121.5. decimal.ToString uses no group
            // separators, so no other commas show up.
            sb.Append("0," +
                    string.Format("\"I\",\"{0}\",\"{1}\",", booking.CustomerCard, this.Period)
                    + this.quotes + ",\"" + booking.BookNumber + "\",\"" + booking.Description + "\",\"" + string.Format("{0:ddMMyy}", booking.InvoiceDate.Value) + "\"," + this.quotes + "," + this.quotes
                    + ",\"" + booking.Relation.Code + "\"," + this.quotes + "," + booking.InvoicePrice.Value.ToString().Replace(",", ".") + "," + this.quotes + "," + this.quotes + ",0,"
                    + this.quotes + ",0," + this.quotes + "," + this.quotes + "," + this.quotes + ",," + this.quotes + "," + this.quotes + "," + this.quotes + ",0," + this.quotes +
                    "," + this.quotes + ",0," + this.quotes + "," + this.quotes + "," + this.quotes + "," + this.quotes + ",0,0,0,0," + this.quotes + "," + this.quotes + "," + this.quotes +
                    "," + this.quotes + "\r\n");

            // Numbering restarts at 1 for every booking, after the invoice record 0.
            int lineNumber = 1;
            foreach (var bookingrule in booking.BookingRules)
            {
                // A rule record holds the ledger after the date, the exclusive price, and the VAT
                // card and VAT price. With no Btw the card is empty and the price 0, and a null
                // VAT price also gives 0. Amount is read with .Value and must be present.
                sb.Append(string.Format("{0},", lineNumber) +
                    string.Format("\"I\",\"{0}\",\"{1}\",", booking.CustomerCard, this.Period)
                    + this.quotes + ",\"" + booking.BookNumber + "\",\"" + booking.Description + "\"," + string.Format("\"{0:ddMMyy}\",\"{1}\",{2},", booking.InvoiceDate.Value, bookingrule.Ledger, this.quotes)
                    + this.quotes + "," + this.quotes + "," + bookingrule.PriceExclusive.Value.ToString().Replace(",", ".") + "," + this.quotes + "," + this.quotes + ",0,"
                    + this.quotes + ",0," + this.quotes + "," + this.quotes + ",\"" + bookingrule.Btw?.Card + "\"," + (bookingrule.Btw?.Price ?? 0).ToString().Replace(",", ".") + "," + this.quotes +
                    "," + this.quotes + "," + this.quotes + ",0," + this.quotes + "," + this.quotes + "," + bookingrule.Amount.Value.ToString().Replace(",", ".") + "," + this.quotes + "," + this.quotes +
                    "," + this.quotes + "," + this.quotes + ",0,0,0,0," + this.quotes + "," + this.quotes + "," + this.quotes + "," + this.quotes + "\r\n");
                // Example: a booking with two rules gives records numbered 0, 1 and 2.
                lineNumber++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// The file format sales.
        /// </summary>
        /// <param name="booking">
        /// The booking.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string FileFormatSales(Booking booking)
        {
            StringBuilder sb = new StringBuilder();
            // The sales invoice record uses type "V". A missing InvoiceDate, InvoicePrice or
            // Relation throws here, leaving DoBookingService with an exception instead of an
            // invalid Result.
            sb.Append("0," +
                 string.Format("\"V\",\"{0}\",\"{1}\",", booking.CustomerCard, this.Period)
                 + this.quotes + ",\"" + booking.BookNumber + "\",\"" + booking.Description + "\"," + string.Format("\"{0:ddMMyy}\",{1},\"{2}\",", booking.InvoiceDate.Value, this.quotes, booking.Relation.Code)
                 + this.quotes + "," + this.quotes + "," + booking.InvoicePrice.Value.ToString().Replace(",", ".") + "," + this.quotes + "," + this.quotes + ",0,"
                 + this.quotes + ",0," + this.quotes + "," + this.quotes + "," + this.quotes + ",," + this.quotes + "," + this.quotes + "," + this.quotes + ",0," + this.quotes +
                 "," + this.quotes + ",0," + this.quotes + "," + this.quotes + "," + this.quotes + "," + this.quotes + ",0,0,0,0," + this.quotes + "," + this.quotes + "," + this.quotes +
                 "," + this.quotes + "\r\n");

            int lineNumber = 1;
            foreach (var bookingrule in booking.BookingRules)
            {
                // Sales rule records use the same fields and the same number sequence as the
                // purchase ones.
                sb.Append(string.Format("{0},", lineNumber) +
                    string.Format("\"V\",\"{0}\",\"{1}\",", booking.CustomerCard, this.Period)
                    + this.quotes + ",\"" + booking.BookNumber + "\",\"" + booking.Description + "\"," + string.Format("\"{0:ddMMyy}\",\"{1}\",{2},", booking.InvoiceDate.Value, bookingrule.Ledger, this.quotes)
                    + this.quotes + "," + this.quotes + "," + bookingrule.PriceExclusive.Value.ToString().Replace(",", ".") + "," + this.quotes + "," + this.quotes + ",0,"
                    + this.quotes + ",0," + this.quotes + "," + this.quotes + ",\"" + bookingrule.Btw?.Card + "\"," + (bookingrule.Btw?.Price ?? 0).ToString().Replace(",", ".") + "," + this.quotes +
                    "," + this.quotes + "," + this.quotes + ",0," + this.quotes + "," + this.quotes + "," + bookingrule.Amount.Value.ToString().Replace(",", ".") + "," + this.quotes + "," + this.quotes +
                    "," + this.quotes + "," + this.quotes + ",0,0,0,0," + this.quotes + "," + this.quotes + "," + this.quotes + "," + this.quotes + "\r\n");
                lineNumber++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// The create file.
        /// </summary>
        /// <returns>
        /// The <see cref="FileResult"/>.
        /// </returns>
        public FileResult CreateFile()
        {
            var fileResult = new FileResult();
            fileResult.Valid = true;
            try
            {
                switch (this.BookingType)
                {
                    case BookingType.Sales:
                        fileResult.FileName = "FMUTAVRK";
                        break;
                    case BookingType.Purchase:
                        fileResult.FileName = "FMUTAINK";
                        break;
                }

                fileResult.FileExtension = "csv";

                // The stored text is joined in booking order with nothing in front. No bookings
                // gives zero bytes while Valid stays true.
                fileResult.Bytes = Encoding.UTF8.GetBytes(string.Concat(this.Bookings));
            }
            catch (Exception)
            {
                fileResult.Valid = false;
                fileResult.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }

            return fileResult;
        }

        /// <summary>
        /// The do booking service.
        /// </summary>
        /// <param name="booking">
        /// The booking.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        protected override Task<Result> DoBookingService(Booking booking)
        {
            Result result = new Result();
            result.Valid = true;

            string bookingString = string.Empty;

            // Any other BookingType stores an empty string, so the booking leaves nothing in the
            // file while the result stays valid.
            switch (this.BookingType)
            {
                case BookingType.Sales:
                    bookingString = this.FileFormatSales(booking);
                    break;
                case BookingType.Purchase:
                    bookingString = this.FileFormatPurchase(booking);
                    break;
            }
            this.Bookings.Add(bookingString);
            return Task.FromResult(result);
        }

        /// <summary>
        /// The set period.
        /// </summary>
        /// <param name="period">
        /// The period.
        /// </param>
        public void SetPeriod(int? period)
        {
            // Only bookings formatted after this call carry the new period; records already stored
            // keep the value they had.
            this.Period = period;
        }

        /// <summary>
        /// Runs synchronously, writes no header row, and sets FileName before the try block.
        /// </summary>
        public Task<FileResult> CreateRelationFile(List<Relation> relations)
        {
            FileResult fileResult = new FileResult();
            fileResult.Valid = true;

            fileResult.FileExtension = "csv";

            List<string> content = new List<string>();

            switch (this.BookingType)
            {
                case BookingType.Sales:
                    fileResult.FileName = "TsAgro-deb";
                    break;
                case BookingType.Purchase:
                    fileResult.FileName = "TsAgro-cred";
                    break;
            }

            try
            {
                string relationLine = string.Empty;

                // A null list throws inside the try and yields an invalid result; an empty list
                // gives zero bytes.
                foreach (var relation in relations)
                {
                    // Each relation becomes one CRLF-terminated record. Text fields are quoted,
                    // some empty fields are left bare, the address joins Street and HouseNumber
                    // with a space, and null properties become empty text between the quotes.
                    relationLine = "\"" + relation.Code + "\",\"" + relation.Name + "\",\"" + relation.Street + " " + relation.HouseNumber + "\",\"\",\"" + relation.ZipCode + "\",\"" + relation.City + "\",\"\",\"" + relation.SearchCode + "\",\"\",";

                    relationLine = relationLine + "\"" + relation.Telephone + "\",\"" + relation.Fax + "\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"" + relation.Iban + "\",\"" + relation.Bic + "\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",,\"\"";

                    // Email and VatNumber are placed in the last part of the record, followed by
                    // two empty quoted fields.
                    relationLine = relationLine + ",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",,\"\",\"" + relation.Email + "\",\"\",,,,,,,,,,\"\",\"" + relation.VatNumber + "\",\"\",\"\"\r\n";

                    content.Add(relationLine);
                }

                fileResult.Bytes = Encoding.UTF8.GetBytes(string.Concat(content));
            }
            catch (Exception)
            {
                fileResult.Valid = false;
                fileResult.Errors.Add("Er is iets fout gegaan bij aanmaken van klantenbestand");
            }
            return Task.FromResult(fileResult);
        }
    }
}
