/*
 * Collects SnelStart journal lines and writes them as a semicolon CSV or as an xlsx sheet.
 * DoBookingService picks FileFormatSales or FileFormatPurchase by BookingType and stores one
 * string per booking in Bookings. That string holds a counter line on the customer card for the
 * whole invoice price, plus two lines per booking rule: one for the ledger's exclusive price and
 * one for the VAT card's amount. CreateFile chooses CreateCSV or CreateExcel by the FileType given
 * to the constructor, and both render the same stored lines under Header. CreateRelationFile
 * ignores the stored bookings and writes a relation CSV from the list it receives.
 */
namespace AccountancyBookingLibrary.Services.FileService
{
    using AccountancyBookingLibrary.Entities;
    using AccountancyBookingLibrary.Interfaces;
    using ClosedXML.Excel;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// The snelstart file service.
    /// </summary>
    internal class SnelstartFileService : BookingService, IFileService, IRelationService
    {
        /// <summary>
        /// The header.
        /// </summary>
        private static readonly string Header = "fldDagboek;fldBoekingcode;fldDatum;fldGrootboeknummer;fldDebet;fldCredit;fldVolgnummer;fldOmschrijving;fldRelatiecode;fldFactuurnummer";

        /// <summary>
        /// The bookings.
        /// </summary>
        private readonly List<string> Bookings = new List<string>();

        /// <summary>
        /// The file type.
        /// </summary>
        private readonly FileType FileType;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnelstartFileService"/> class.
        /// </summary>
        /// <param name="fileType">
        /// The file Type.
        /// </param>
        public SnelstartFileService(FileType fileType)
        {
            this.FileType = fileType;

            // Any other FileType value leaves Name as the base class left it.
            switch (fileType)
            {
                case FileType.Excel:
                    this.Name = SoftwareService.Snelstart_Excel_FileService;
                    break;
                case FileType.csv:
                    this.Name = SoftwareService.Snelstart_CSV_FileService;
                    break;
            }

            // Every journal line written here starts with booking.CustomerCard, and the counter
            // line also uses it as ledger number.
            this.Validation.EnableCustomerCard();
        }

        /// <summary>
        /// Sets neither Name, FileType nor the customer-card check. FileType keeps the enum's
        /// default value, and CreateFile falls back to CSV for anything other than Excel and csv.
        /// </summary>
        public SnelstartFileService()
        {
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
            // The purchase counter line puts the customer card in the ledger column, 0 as debit
            // and the full invoice price as credit. InvoiceDate, InvoicePrice and Relation must be
            // set, or this throws out of DoBookingService. Amounts use the current culture's
            // decimal format.
            sb.Append(string.Format("{0};{1};{2:yyyy-MM-dd};{3};{4};{5};{6};{7};{8};{9};\r\n", booking.CustomerCard, booking.BookNumber, booking.InvoiceDate.Value, booking.CustomerCard, 0, booking.InvoicePrice.Value, booking.BookNumber, booking.Description, booking.Relation.Code, booking.InvoiceNumber));

            foreach (var bookingrule in booking.BookingRules)
            {
                // The ledger line takes the rule's exclusive price as debit. Example: a purchase
                // of 121 with one rule of 100 exclusive and 21 VAT gives a credit of 121 on the
                // card and debits of 100 and 21. These balance only when InvoicePrice equals the
                // sum of the rules.
                sb.Append(string.Format("{0};{1};{2:yyyy-MM-dd};{3};{4};{5};{6};{7};{8};{9};\r\n", booking.CustomerCard, booking.BookNumber, booking.InvoiceDate.Value, bookingrule.Ledger, bookingrule.PriceExclusive.Value, 0, booking.BookNumber, booking.Description, booking.Relation.Code, booking.InvoiceNumber));

                // Btw and its Price are read without a null check, so every rule needs a VAT part
                // with a price.
                sb.Append(string.Format("{0};{1};{2:yyyy-MM-dd};{3};{4};{5};{6};{7};{8};{9};\r\n", booking.CustomerCard, booking.BookNumber, booking.InvoiceDate.Value, bookingrule.Btw.Card, bookingrule.Btw.Price.Value, 0, booking.BookNumber, booking.Description, booking.Relation.Code, booking.InvoiceNumber));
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
            // Sales mirror the purchase layout with debit and credit swapped: for 121 = 100 + 21,
            // the card is debited 121 and the ledger and VAT card are credited 100 and 21.
            sb.Append(string.Format("{0};{1};{2:yyyy-MM-dd};{3};{4};{5};{6};{7};{8};{9};\r\n", booking.CustomerCard, booking.BookNumber, booking.InvoiceDate.Value, booking.CustomerCard, booking.InvoicePrice.Value, 0, booking.BookNumber, booking.Description, booking.Relation.Code, booking.InvoiceNumber));

            foreach (var bookingrule in booking.BookingRules)
            {
                sb.Append(string.Format("{0};{1};{2:yyyy-MM-dd};{3};{4};{5};{6};{7};{8};{9};\r\n", booking.CustomerCard, booking.BookNumber, booking.InvoiceDate.Value, bookingrule.Ledger, 0, bookingrule.PriceExclusive.Value, booking.BookNumber, booking.Description, booking.Relation.Code, booking.InvoiceNumber));

                sb.Append(string.Format("{0};{1};{2:yyyy-MM-dd};{3};{4};{5};{6};{7};{8};{9};\r\n", booking.CustomerCard, booking.BookNumber, booking.InvoiceDate.Value, bookingrule.Btw.Card, 0, bookingrule.Btw.Price.Value, booking.BookNumber, booking.Description, booking.Relation.Code, booking.InvoiceNumber));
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
            switch (this.FileType)
            {
                case FileType.Excel:
                    return this.CreateExcel();
                case FileType.csv:
                    return this.CreateCSV();
            }

            // Reached for any FileType value other than Excel and csv.
            return this.CreateCSV();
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

            // Any other BookingType stores nothing for the booking, while the result still reports
            // valid.
            switch (this.BookingType)
            {
                case BookingType.Sales:
                    this.Bookings.Add(this.FileFormatSales(booking));
                    break;
                case BookingType.Purchase:
                    this.Bookings.Add(this.FileFormatPurchase(booking));
                    break;
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// The create csv.
        /// </summary>
        /// <returns>
        /// The <see cref="FileResult"/>.
        /// </returns>
        private FileResult CreateCSV()
        {
            FileResult fileResult = new FileResult();
            fileResult.Valid = true;
            try
            {
                // For any other BookingType, FileName stays as the new FileResult set it.
                switch (this.BookingType)
                {
                    case BookingType.Sales:
                        fileResult.FileName = "SNELSTART_JP_Verkoop";
                        break;
                    case BookingType.Purchase:
                        fileResult.FileName = "SNELSTART_JP_Inkoop";
                        break;
                }

                fileResult.FileExtension = "csv";
                // The header is put before the bookings without being stored, so calling CreateCSV
                // twice gives the same file.
                // Encoding.UTF8.GetBytes writes no byte order mark.
                fileResult.Bytes = Encoding.UTF8.GetBytes(Header + "\r\n" + string.Concat(this.Bookings));
            }
            catch (Exception)
            {
                fileResult.Valid = false;
                fileResult.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }

            return fileResult;
        }

        /// <summary>
        /// The create excel.
        /// </summary>
        /// <returns>
        /// The <see cref="FileResult"/>.
        /// </returns>
        private FileResult CreateExcel()
        {
            FileResult fileResult = new FileResult();
            fileResult.Valid = true;

            try
            {
                switch (this.BookingType)
                {
                    case BookingType.Sales:
                        fileResult.FileName = "SNELSTART_JP_Verkoop";
                        break;
                    case BookingType.Purchase:
                        fileResult.FileName = "SNELSTART_JP_Inkoop";
                        break;
                }

                fileResult.FileExtension = "xlsx";

                // The title is wrapped as a one-row list so it can be written with the same
                // Cell.Value assignment as the data.
                List<string[]> contentTitle = new List<string[]>() { Header.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries) };

                var rows = new List<string>();

                foreach (var row in this.Bookings)
                {
                    // Splitting on CRLF turns each stored booking back into separate lines;
                    // RemoveEmptyEntries drops the empty piece after the final CRLF.
                    var splitRow = row.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    rows.AddRange(splitRow);
                }

                var content = new List<string[]>();
                foreach (var row in rows)
                {
                    // Empty fields keep their column; only the closing separator is dropped.
                    content.Add(row.TrimEnd(';').Split(new char[] { ';' }));
                }

                var workbook = new XLWorkbook();

                // The sheet takes the file name chosen above as its name.
                var worksheet = workbook.Worksheets.Add(fileResult.FileName);

                // Each string array becomes one row starting at the given cell: the title in row 1
                // and the journal lines from row 2 down.
                worksheet.Cell(1, 1).Value = contentTitle;
                worksheet.Cell(2, 1).Value = content;

                // A1:J1 covers exactly the ten header columns.
                var range = worksheet.Range("A1:J1");
                range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                range.Style.Font.Bold = true;
                range.Style.Font.FontColor = XLColor.White;
                range.Style.Fill.BackgroundColor = XLColor.SteelBlue;

                // The auto-filter spans the whole used range, title row and data rows together;
                // with no bookings that is only the title row.
                worksheet.RangeUsed().SetAutoFilter().Column(1);

                MemoryStream stream = new MemoryStream();
                workbook.SaveAs(stream);
                // ToArray copies the full stream content, whatever the position after SaveAs.
                fileResult.Bytes = stream.ToArray();
            }
            catch (Exception)
            {
                fileResult.Valid = false;
                fileResult.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }

            return fileResult;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. The FileName switch runs before the try
        /// block, so an unmatched BookingType leaves the name as the new FileResult set it.
        /// </summary>
        public Task<FileResult> CreateRelationFile(List<Relation> relations)
        {
            FileResult fileResult = new FileResult();
            fileResult.Valid = true;

            fileResult.FileExtension = "csv";

            var content = new List<string>();

            switch (this.BookingType)
            {
                case BookingType.Sales:
                    fileResult.FileName = "Snelstart-deb";
                    break;
                case BookingType.Purchase:
                    fileResult.FileName = "Snelstart-cred";
                    break;
            }

            try
            {
                // Twelve column titles; each relation line below ends with one extra ';'.
                content.Add("Relatiecode;Naam;Contactpersoon;Adres;Postcode;Plaats;Telefoon;Fax;Banknummer;Iban;Bic;Email\r\n");

                string relationLine = string.Empty;

                // A null relations list throws inside the try and gives an invalid result; an
                // empty list gives a file holding only the title line.
                foreach (var relation in relations)
                {
                    // Contactpersoon and Banknummer are written empty, Adres joins Street and
                    // HouseNumber with a space, and null properties concatenate as empty text.
                    relationLine = relation.Code + ";" + relation.Name + ";" + ";" + relation.Street + " " + relation.HouseNumber + ";"
                        + relation.ZipCode + ";" + relation.City + ";";

                    relationLine = relationLine + relation.Telephone + ";" + relation.Fax + ";" + ";" + relation.Iban + ";" + relation.Bic + ";" + relation.Email + ";\r\n";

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
