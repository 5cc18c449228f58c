/*
 * Exercises each file export service built by BookingServiceFactory. The tests feed it bookings,
 * mostly through Sample.BookTwo for both sales and purchase, and parse FileResult.Bytes back with
 * the helper for the format: Lines for CSV, Xml for XML and Sheet for xlsx. The asserts pin field
 * order, separators, decimal style, the sign or side per booking type, and file names. Period,
 * period year and book date are set through IHasPeriod, IHasPeriodYear and IHasBookDate before
 * booking. Tests that call DoBooking directly then fetch the file with IFileService.CreateFile.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using ClosedXML.Excel;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// Two bookings through each file service, then the file as the package reads it.
    /// </summary>
    public class FileExportTests
    {
        /// <summary>
        /// Decodes UTF-8, strips a leading BOM and splits on CRLF or LF. Empty entries are dropped,
        /// so a trailing newline does not change the line counts the tests assert.
        /// </summary>
        private static string[] Lines(FileResult file)
            => Encoding.UTF8.GetString(file.Bytes).TrimStart('\uFEFF').Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

        private static XElement Xml(FileResult file)
            => XElement.Parse("<file>" + Encoding.UTF8.GetString(file.Bytes).TrimStart('\uFEFF').Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "").Replace("<?xml version=\"1.0\"?>", "") + "</file>");

        /// <summary>
        /// Reads the used range of the first worksheet row by row. Cell values are converted with
        /// InvariantCulture, so numeric cells render with a point, as in Twinfield's 175.5,
        /// whatever the machine's culture.
        /// </summary>
        private static string[][] Sheet(FileResult file)
        {
            using (var workbook = new XLWorkbook(new MemoryStream(file.Bytes)))
                return workbook.Worksheet(1).RangeUsed().Rows().Select(r => r.Cells().Select(c => Convert.ToString(c.Value, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }

        /// <summary>
        /// Name and extension are compared joined, so a mismatch shows both parts in one message.
        /// </summary>
        private static void AssertFile(FileResult file, string name, string extension)
        {
            Assert.True(file.Valid, string.Join("; ", file.Errors));
            Assert.Equal(name + "." + extension, file.FileName + "." + file.FileExtension);
        }

        [Fact]
        public async Task Cash_xml_holds_header_rule_and_vat_records()
        {
            IBookingService service = BookingServiceFactory.CreateCashFileService();
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "Cash", "xml");
            Assert.Equal(SoftwareService.cashfile, service.GetName());
            // The first R301 record of the first CASH element is the header: relation 1001, ledger
            // 1300, date 240307 (yymmdd for 2024-03-07), total 175,50, journal VRK and invoice
            // 2024001.
            XElement[] records = Xml(file).Elements("CASH").First().Elements("R301").ToArray();
            Assert.Equal(new[] { "1001", "1300", "240307", "175,50", "VRK", "2024001" },
                new[] { "F101", "F201", "F302", "F307", "F901", "F477" }.Select(f => (string)records[0].Element(f)));
            // Rule records are negative on sales, and F911 carries the project code P1.
            Assert.Equal(new[] { "8000", "-100,00", "P1" }, new[] { "F201", "F307", "F911" }.Select(f => (string)records[1].Element(f)));
            // records[3] is the VAT record for card H: base -100,00 in F305 and VAT -21,00 in
            // F307.
            Assert.Equal(new[] { "H", "-100,00", "-21,00" }, new[] { "F201", "F305", "F307" }.Select(f => (string)records[3].Element(f)));
            Assert.Equal(2, Xml(file).Elements("CASH").Count());

            FileResult purchase = await Sample.BookTwo(BookingServiceFactory.CreateCashFileService(), BookingType.Purchase);
            XElement[] purchaseRecords = Xml(purchase).Elements("CASH").First().Elements("R301").ToArray();
            Assert.Equal("-175,50", (string)purchaseRecords[0].Element("F307"));
            // A purchase flips both signs: the header becomes -175,50 and the rule becomes 100,00.
            Assert.Equal("100,00", (string)purchaseRecords[1].Element("F307"));

            // Two rules on one VAT card, booked twice: the VAT totals stay the same.
            Booking sameCard = Sample.Booking();
            // Both rules now share card H, so F305 is -100,00 + -50,00 = -150,00. The second
            // booking again shows -150,00, not -300,00, so the totals restart for each booking.
            sameCard.BookingRules[1].Btw.Card = "H";
            IBookingService twice = BookingServiceFactory.CreateCashFileService();
            twice.SetBookingType(BookingType.Sales);
            await twice.DoBooking(sameCard);
            await twice.DoBooking(sameCard);
            Assert.Equal(new[] { "-150,00", "-150,00" }, Xml(((IFileService)twice).CreateFile()).Elements("CASH").Select(c => (string)c.Elements("R301").Last().Element("F305")));
        }

        [Fact]
        public async Task TsAgro_csv_numbers_rules_after_the_header()
        {
            IBookingService service = BookingServiceFactory.CreateTsAgroFileService();
            ((IHasPeriod)service).SetPeriod(3);
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "FMUTAVRK", "csv");
            string[] lines = Lines(file);
            // Six lines means two bookings of three lines each (header, 8000, 8100), with no
            // separate VAT lines. The first field numbers the line within its booking: 0 for the
            // header, then 1 and 2.
            Assert.Equal(6, lines.Length);
            // The date is written as ddmmyy (070324), and on sales the relation sits in the debtor
            // column.
            Assert.StartsWith("0,\"V\",\"1300\",\"3\",\"\",\"2024001\",\"Factuur 2024001\",\"070324\",\"\",\"1001\",\"\",\"\",175.50,", lines[0]);
            Assert.StartsWith("2,\"V\",\"1300\",\"3\",\"\",\"2024001\",\"Factuur 2024001\",\"070324\",\"8100\",\"\",\"\",\"\",50,", lines[2]);
            // The VAT card and amount (L, 4.50) travel on the rule line itself.
            Assert.Contains(",\"L\",4.50,", lines[2]);

            FileResult purchase = await Sample.BookTwo(BookingServiceFactory.CreateAccountviewFileService(), BookingType.Purchase);
            AssertFile(purchase, "FMUTAINK", "csv");
            Assert.StartsWith("0,\"I\",\"1300\",\"\",\"\",\"2024001\",\"Factuur 2024001\",\"070324\",\"\",\"\",\"1001\",", Lines(purchase)[0]);

            Booking noVat = Sample.Booking();
            // Without Btw the booking is still valid; the VAT code is written empty and the amount
            // as 0.
            noVat.BookingRules[1].Btw = null;
            IBookingService plain = BookingServiceFactory.CreateTsAgroFileService();
            plain.SetBookingType(BookingType.Sales);
            Assert.True((await plain.DoBooking(noVat)).Valid);
            Assert.Contains(",\"\",0,", Lines(((IFileService)plain).CreateFile())[2]);
        }

        [Fact]
        public async Task Snelstart_csv_books_debit_and_credit_by_type()
        {
            IBookingService service = BookingServiceFactory.CreateSnelstartCSVFileservice();
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            // The file name carries the booking type: Verkoop for sales, Inkoop for purchase.
            AssertFile(file, "SNELSTART_JP_Verkoop", "csv");
            Assert.Equal(SoftwareService.Snelstart_CSV_FileService, service.GetName());
            string[] lines = Lines(file);
            Assert.Equal("fldDagboek;fldBoekingcode;fldDatum;fldGrootboeknummer;fldDebet;fldCredit;fldVolgnummer;fldOmschrijving;fldRelatiecode;fldFactuurnummer", lines[0]);
            // On sales the header goes to debit (175,50) and the rules and VAT go to credit. Whole
            // amounts drop their decimals, so 100 and 21 appear without them.
            Assert.Equal("1300;2024001;2024-03-07;1300;175,50;0;2024001;Factuur 2024001;1001;2024001;", lines[1]);
            Assert.Equal("1300;2024001;2024-03-07;8000;0;100;2024001;Factuur 2024001;1001;2024001;", lines[2]);
            Assert.Equal("1300;2024001;2024-03-07;H;0;21;2024001;Factuur 2024001;1001;2024001;", lines[3]);

            FileResult purchase = await Sample.BookTwo(BookingServiceFactory.CreateSnelstartCSVFileservice(), BookingType.Purchase);
            AssertFile(purchase, "SNELSTART_JP_Inkoop", "csv");
            // Each booking writes five lines (header, 8000, H, 8100, L), so lines[6] is the second
            // booking's header. On purchase that header moves to credit.
            Assert.Equal("1300;2024002;2024-03-07;1300;0;175,50;2024002;Factuur 2024002;1002;2024002;", Lines(purchase)[6]);
        }

        [Fact]
        public async Task Snelstart_excel_sheet_reads_back_with_the_same_columns()
        {
            IBookingService service = BookingServiceFactory.CreateSnelstartExcelFileservice();
            FileResult file = await Sample.BookTwo(service, BookingType.Purchase);

            AssertFile(file, "SNELSTART_JP_Inkoop", "xlsx");
            Assert.Equal(SoftwareService.Snelstart_Excel_FileService, service.GetName());
            string[][] rows = Sheet(file);
            // Eleven rows is the column header plus five rows for each of the two bookings.
            Assert.Equal(11, rows.Length);
            Assert.Equal(new[] { "fldDagboek", "fldBoekingcode", "fldDatum", "fldGrootboeknummer", "fldDebet", "fldCredit" }, rows[0].Take(6));
            Assert.Equal(new[] { "1300", "2024001", "2024-03-07", "1300", "0", "175,50", "2024001", "Factuur 2024001", "1001", "2024001" }, rows[1]);
            Assert.Equal(new[] { "1300", "2024001", "2024-03-07", "8100", "50", "0" }, rows[4].Take(6));

            Booking noDescription = Sample.Booking();
            // An empty description yields an empty cell, and every other column is unchanged.
            noDescription.Description = "";
            IBookingService excel = BookingServiceFactory.CreateSnelstartExcelFileservice();
            excel.SetBookingType(BookingType.Purchase);
            await excel.DoBooking(noDescription);
            Assert.Equal(new[] { "1300", "2024001", "2024-03-07", "1300", "0", "175,50", "2024001", "", "1001", "2024001" }, Sheet(((IFileService)excel).CreateFile())[1]);
        }

        [Fact]
        public async Task Afas_csv_writes_relation_rule_and_vat_lines()
        {
            IBookingService service = BookingServiceFactory.CreateAsafCSVlFileservice();
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "Verkoop", "csv");
            Assert.Equal(SoftwareService.Afas_CSV_FileService, service.GetName());
            string[] lines = Lines(file);
            // Eleven lines is the column header plus five lines per booking.
            Assert.Equal(11, lines.Length);
            // Only the sales relation line uses the relation name plus the invoice number as its
            // description; rule lines and the purchase relation line use the booking's own
            // description.
            Assert.Equal("\"\";\"1001\";\"07-03-2024\";\"07-03-2024\";\"\";\"2024001\";\"Bakkerij 1001 2024001\";175.50;0;\"\";0;", lines[1]);
            // The VAT code is written twice, once quoted and once as a bare number. Sales rules go
            // to credit, and on purchase debit and credit swap.
            Assert.Equal("\"8000\";\"\";\"07-03-2024\";\"07-03-2024\";\"\";\"2024001\";\"Factuur 2024001\";0;100;\"2\";2;", lines[2]);
            Assert.Equal("\"L\";\"\";\"07-03-2024\";\"07-03-2024\";\"\";\"2024001\";\"Factuur 2024001\";0;4.50;\"1\";1;", lines[5]);

            FileResult purchase = await Sample.BookTwo(BookingServiceFactory.CreateAsafCSVlFileservice(), BookingType.Purchase);
            AssertFile(purchase, "Inkoop", "csv");
            Assert.Equal("\"\";\"1001\";\"07-03-2024\";\"07-03-2024\";\"\";\"2024001\";\"Factuur 2024001\";0;175.50;\"\";0;", Lines(purchase)[1]);
            Assert.Equal("\"8000\";\"\";\"07-03-2024\";\"07-03-2024\";\"\";\"2024001\";\"Factuur 2024001\";100;0;\"2\";2;", Lines(purchase)[2]);
        }

        [Fact]
        public async Task Exact_csv_puts_the_relation_in_the_debtor_or_creditor_column()
        {
            IBookingService service = BookingServiceFactory.CreateExactCSVDefaultlFileservice();
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "FMUTAVRK", "csv");
            Assert.Equal(SoftwareService.Exact_CSV_FileService, service.GetName());
            string[] lines = Lines(file);
            // On sales the relation fills the debtor column, and the rules follow with line
            // numbers 1 and 2.
            Assert.StartsWith("0,\"V\",\"1300\",\"\",\"\",\"2024001\",\"Factuur 2024001\",\"070324\",\"\",\"1001\",\"\",\"\",175.50,", lines[0]);
            Assert.StartsWith("1,\"V\",\"1300\",\"\",\"\",\"2024001\",\"Factuur 2024001\",\"070324\",\"8000\",\"\",\"\",\"\",100,", lines[1]);
            // The VAT card and amount sit on the rule line; 21 is the VAT on the 8000 rule.
            Assert.Contains(",\"H\",21,", lines[1]);

            FileResult purchase = await Sample.BookTwo(BookingServiceFactory.CreateExactCSVDefaultlFileservice(), BookingType.Purchase);
            AssertFile(purchase, "FMUTAINK", "csv");
            // Each booking has three lines, so lines[3] is the second booking's header. On
            // purchase relation 1002 moves to the creditor column.
            Assert.StartsWith("0,\"I\",\"1300\",\"\",\"\",\"2024002\",\"Factuur 2024002\",\"070324\",\"\",\"\",\"1002\",\"\",175.50,", Lines(purchase)[3]);
        }

        [Fact]
        public async Task Exact_Dorvinix_csv_is_semicolon_separated_without_vat_amounts()
        {
            IBookingService service = BookingServiceFactory.CreateExactCSVHuttenlFileservice();
            FileResult file = await Sample.BookTwo(service, BookingType.Purchase);

            AssertFile(file, "FMUTAINK", "csv");
            Assert.Equal(SoftwareService.Exact_Dorvinix_CSV_FileService, service.GetName());
            string[] lines = Lines(file);
            // Same layout as the comma-separated export, but separated by semicolons.
            Assert.StartsWith("0;\"I\";\"1300\";\"\";\"\";\"2024001\";\"Factuur 2024001\";\"070324\";\"\";\"\";\"1001\";\"\";175.50;", lines[0]);
            Assert.StartsWith("1;\"I\";\"1300\";\"\";\"\";\"2024001\";\"Factuur 2024001\";\"070324\";\"8100\";\"\";\"\";\"\";50;", lines[2]);
            // The VAT card is written but its amount field is left empty.
            Assert.Contains(";\"L\";;", lines[2]);
        }

        [Fact]
        public async Task Exact_Online_xml_writes_account_lines_and_period()
        {
            IBookingService service = BookingServiceFactory.CreateExactOnlineXMLDefaultFileservice(false);
            ((IHasPeriod)service).SetPeriod(3);
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "ExactOnlineVk", "xml");
            Assert.Equal(SoftwareService.ExactOnline_XML_FileService, service.GetName());
            // The transaction's entry attribute is the invoice number, and Account carries the
            // relation.
            XElement transaction = Xml(file).Descendants("GLTransaction").First();
            Assert.Equal("2024001", (string)transaction.Attribute("entry"));
            Assert.Equal("VRK", (string)transaction.Element("Journal").Attribute("code"));
            Assert.Equal("1001", (string)transaction.Element("Account").Attribute("code"));
            XElement[] lines = transaction.Elements("GLTransactionLine").ToArray();
            Assert.Equal("3", (string)lines[0].Element("FinPeriod").Attribute("number"));
            Assert.Equal("1300", (string)lines[0].Element("GLAccount").Attribute("code"));
            Assert.Equal("175.50", (string)lines[0].Element("Amount").Element("Value"));
            Assert.Equal("8000", (string)lines[1].Element("GLAccount").Attribute("code"));
            // Sales rules are negative, and whole amounts lose their decimals (-100), while the
            // header keeps two (175.50).
            Assert.Equal("-100", (string)lines[1].Element("Amount").Element("Value"));
            Assert.Equal("2", (string)lines[1].Element("Amount").Element("VAT").Attribute("code"));
            // Created with false, the export writes no Costcenter element.
            Assert.Empty(Xml(file).Descendants("Costcenter"));

            // Created with true, the rule's project code P1 and its ProjectDescription become a
            // Costcenter element.
            IBookingService byProject = BookingServiceFactory.CreateExactOnlineXMLDefaultFileservice(true);
            ((IHasPeriod)byProject).SetPeriod(3);
            byProject.SetBookingType(BookingType.Sales);
            Booking booking = Sample.Booking();
            booking.BookingRules[0].ProjectDescription = "Project een";
            Assert.True((await byProject.DoBooking(booking)).Valid);
            XElement costcenter = Xml(((IFileService)byProject).CreateFile()).Descendants("Costcenter").First();
            Assert.Equal("P1", (string)costcenter.Attribute("code"));
            Assert.Equal("Project een", (string)costcenter.Element("Description"));

            Booking noVat = Sample.Booking();
            noVat.BookingRules[1].Btw = null;
            // A rule without Btw is accepted even while cost centres are on.
            Assert.True((await byProject.DoBooking(noVat)).Valid);

            // This overload takes a config object. On purchase the header amount is negated to
            // -175.50.
            IBookingService purchaseService = BookingServiceFactory.CreateExactOnlineXMLDefaultFileservice(new ExactOnlineFileServiceConfig());
            ((IHasPeriod)purchaseService).SetPeriod(3);
            FileResult purchase = await Sample.BookTwo(purchaseService, BookingType.Purchase);
            AssertFile(purchase, "ExactOnlineIk", "xml");
            Assert.Equal("-175.50", (string)Xml(purchase).Descendants("GLTransactionLine").First().Element("Amount").Element("Value"));
        }

        [Fact]
        public async Task Exact_Online_MDL_xml_adds_vat_lines_per_card()
        {
            IBookingService service = BookingServiceFactory.CreateExactOnlineMDLXMLFileservice(false);
            ((IHasPeriod)service).SetPeriod(4);
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "ExactOnlineVk", "xml");
            Assert.Equal(SoftwareService.ExactOnline_MDL_XML_FileService, service.GetName());
            XElement[] lines = Xml(file).Descendants("GLTransaction").First().Elements("GLTransactionLine").ToArray();
            Assert.Equal("4", (string)lines[0].Element("FinPeriod").Attribute("number"));
            Assert.Equal("1001", (string)lines[0].Element("Account").Attribute("code"));
            Assert.Equal("175.50", (string)lines[0].Element("Amount").Element("Value"));
            Assert.Equal("-50", (string)lines[2].Element("Amount").Element("Value"));
            // Each VAT card adds a line numbered 9999, with the card as its GLAccount and the
            // negated VAT as its amount: H at -21 and L at -4.50.
            Assert.Equal(new[] { "-21", "-4.50" }, lines.Where(l => (string)l.Attribute("line") == "9999").Select(l => (string)l.Element("Amount").Element("Value")));
            Assert.Equal(new[] { "H", "L" }, lines.Where(l => (string)l.Attribute("line") == "9999").Select(l => (string)l.Element("GLAccount").Attribute("code")));

            Booking noVat = Sample.Booking();
            noVat.BookingRules[1].Btw = null;
            // A rule without Btw is accepted.
            Assert.True((await service.DoBooking(noVat)).Valid);
        }

        [Fact]
        public async Task Exact_Globe_xml_books_rules_with_vat_on_the_debtor()
        {
            IBookingService service = BookingServiceFactory.CreateExactGlobeFileservice(false);
            ((IHasPeriod)service).SetPeriod(3);
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "ExactGlobeVk", "xml");
            Assert.Equal(SoftwareService.ExactGlobe_XML_FileService, service.GetName());
            XElement entry = Xml(file).Descendants("GLEntry").First();
            Assert.Equal("V", (string)entry.Element("Journal").Attribute("type"));
            Assert.Equal("1300", (string)entry.Element("Journal").Element("GLAccount").Attribute("code"));
            XElement line = entry.Elements("FinEntryLine").First();
            Assert.Equal("8000", (string)line.Element("GLAccount").Attribute("code"));
            Assert.Equal("1001", (string)line.Element("Debtor").Attribute("code"));
            // The VAT is carried on the debtor line, so Debit is 100 + 21 = 121.
            Assert.Equal("121", (string)line.Element("Amount").Element("Debit"));
            Assert.Equal("2", (string)line.Element("Amount").Element("VAT").Attribute("code"));

            IBookingService purchaseService = BookingServiceFactory.CreateExactGlobeFileservice(false);
            ((IHasPeriod)purchaseService).SetPeriod(3);
            FileResult purchase = await Sample.BookTwo(purchaseService, BookingType.Purchase);
            AssertFile(purchase, "ExactGlobeIk", "xml");
            Assert.Equal("I", (string)Xml(purchase).Descendants("Journal").First().Attribute("type"));

            // No SetPeriod call is made here, so FinPeriod is written without a number attribute.
            IBookingService noPeriod = BookingServiceFactory.CreateExactGlobeFileservice(false);
            noPeriod.SetBookingType(BookingType.Sales);
            Booking half = Sample.Booking();
            half.BookingRules[0].Amount = 2.5m;
            Assert.True((await noPeriod.DoBooking(half)).Valid);
            XElement halfLine = Xml(((IFileService)noPeriod).CreateFile()).Descendants("FinEntryLine").First();
            Assert.Null(halfLine.Element("FinPeriod").Attribute("number"));
            // Quantity comes from the rule's Amount, so 2.5 is written as 2.5.
            Assert.Equal("2.5", (string)halfLine.Element("Quantity"));
        }

        [Fact]
        public async Task King_Wijntjes_xml_uses_the_book_date()
        {
            IBookingService service = BookingServiceFactory.CreateKingWijntjesFileservice();
            ((IHasBookDate)service).SetBookDate(new DateTime(2024, 4, 1));
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "KingWijntjes-vk", "xml");
            Assert.Equal(SoftwareService.KingWijntjes_XML_FileService, service.GetName());
            XElement post = Xml(file).Descendants("JOURNAALPOST").First();
            // The book date becomes JP_BOEKDATUM, while the invoice date stays in JR_FACTUURDATUM.
            Assert.Equal("2024-04-01", (string)post.Element("JP_BOEKDATUM"));
            XElement head = post.Descendants("JOURNAALREGELKOP").First();
            Assert.Equal(new[] { "1001", "DEB", "175.50", "2024-03-07" }, new[] { "JR_REKENINGNUMMER", "JR_BOEKZIJDE", "JR_VALUTABEDRAG", "JR_FACTUURDATUM" }.Select(e => (string)head.Element(e)));
            XElement rule = head.Elements("JOURNAALREGEL").First();
            // The header side is DEB on sales and CRED on purchase, and rules are CRED on sales.
            // HULPREKENING holds the VAT card and its amount.
            Assert.Equal(new[] { "8000", "CRED", "100" }, new[] { "JR_REKENINGNUMMER", "JR_BOEKZIJDE", "JR_VALUTABEDRAG" }.Select(e => (string)rule.Element(e)));
            Assert.Equal(new[] { "H", "21" }, new[] { "HULP_BTWCODE", "HULP_VALUTABEDRAG" }.Select(e => (string)rule.Element("HULPREKENING").Element(e)));

            IBookingService purchaseService = BookingServiceFactory.CreateKingWijntjesFileservice();
            ((IHasBookDate)purchaseService).SetBookDate(new DateTime(2024, 4, 1));
            FileResult purchase = await Sample.BookTwo(purchaseService, BookingType.Purchase);
            AssertFile(purchase, "KingWijntjes-ik", "xml");
            Assert.Equal("CRED", (string)Xml(purchase).Descendants("JOURNAALREGELKOP").First().Element("JR_BOEKZIJDE"));
        }

        [Fact]
        public async Task King_Business_xml_uses_the_customer_card_as_journal()
        {
            IBookingService service = BookingServiceFactory.CreateKingBusinessFileservice();
            ((IHasBookDate)service).SetBookDate(new DateTime(2024, 4, 1));
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "KingBusiness-vk", "xml");
            Assert.Equal(SoftwareService.KingBusinessSoftware_XML_FileService, service.GetName());
            XElement post = Xml(file).Descendants("JOURNAALPOST").First();
            // JP_DAGBOEKCODE is 1300 here, and the book date again becomes JP_BOEKDATUM.
            Assert.Equal(new[] { "1300", "2024-04-01" }, new[] { "JP_DAGBOEKCODE", "JP_BOEKDATUM" }.Select(e => (string)post.Element(e)));
            XElement[] rules = post.Descendants("JOURNAALREGEL").ToArray();
            Assert.Equal(new[] { "1001", "DEB", "175.50", "3" }, new[] { "JR_REKENINGNUMMER", "JR_BOEKZIJDE", "JR_VALUTABEDRAG", "JR_AANTAL" }.Select(e => (string)rules[0].Element(e)));
            Assert.Equal(new[] { "8100", "CRED", "50", "1" }, new[] { "JR_REKENINGNUMMER", "JR_BOEKZIJDE", "JR_VALUTABEDRAG", "JR_AANTAL" }.Select(e => (string)rules[2].Element(e)));
            // The VAT for the 8100 rule, 4.50, sits in that rule's HULPREKENING.
            Assert.Equal("4.50", (string)rules[2].Element("HULPREKENING").Element("HULP_VALUTABEDRAG"));

            IBookingService halves = BookingServiceFactory.CreateKingBusinessFileservice();
            ((IHasBookDate)halves).SetBookDate(new DateTime(2024, 4, 1));
            halves.SetBookingType(BookingType.Sales);
            Booking half = Sample.Booking();
            // The first JOURNAALREGEL's JR_AANTAL follows Booking.Amount, so setting it to 2.5
            // gives 2.5.
            half.Amount = 2.5m;
            await halves.DoBooking(half);
            Assert.Equal("2.5", (string)Xml(((IFileService)halves).CreateFile()).Descendants("JR_AANTAL").First());
        }

        /// <summary>
        /// Every field is filled so that validation succeeds; the last part of the test blanks one
        /// field to check the refusal.
        /// </summary>
        private static AbabFileServiceConfig AbabConfig() => new AbabFileServiceConfig
        {
            CodeAdministration = "ADM1",
            CodeApplication = "APP",
            VersionApplication = "1.0",
            CollectionAccountDebtor = "1300",
            CollectionAccountCreditor = "1600",
            ObjectCodeCreditor = "CR1",
            ObjectCodeDebitor = "AR1",
            ObjectCodeJournalEntries = "DJ2",
        };

        [Fact]
        public async Task Abab_xml_holds_relations_and_journal_pages_and_checks_its_settings()
        {
            IBookingService service = BookingServiceFactory.CreateAbabFileservice(AbabConfig());
            Assert.True((await service.ValidateConfigSettings()).Valid);
            ((IHasPeriod)service).SetPeriod(3);
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            Assert.True(file.Valid);
            // Only the prefix is checked, because the name continues after AbabVk.
            Assert.StartsWith("AbabVk", file.FileName);
            Assert.Equal("xml", file.FileExtension);
            Assert.Equal(SoftwareService.Abab_XML_FileService, service.GetName());
            XElement avxml = Xml(file).Element("AVXML");
            Assert.Equal("ADM1", (string)avxml.Descendants("ADMIN").Single());
            XElement relation = avxml.Descendants("ROWMODRQ").First();
            // Relation rows come as ROWMODRQ elements with number, name and IBAN.
            Assert.Equal(new[] { "1001", "Bakkerij 1001", "NL91ABNA0417164300" }, new[] { "sub_nr", "acct_name", "iban_nr" }.Select(e => (string)relation.Element(e)));
            // A journal page is the first ROWMODRQ that has DJ_LINE children; the KEY of the
            // sibling BUSOBJ is the journal code.
            XElement page = avxml.Descendants("ROWMODRQ").First(r => r.Element("DJ_LINE") != null);
            Assert.Equal("VRK", (string)page.Parent.Element("BUSOBJ").Attribute("KEY"));
            Assert.Equal(new[] { "3", "2024-03-08", "1001", "2024001", "175.50" }, new[] { "period", "trn_date", "sub_nr", "inv_nr", "tgt_bal" }.Select(e => (string)page.Element(e)));
            XElement line = page.Elements("DJ_LINE").First();
            // Each DJ_LINE holds the ledger, VAT code, amount and VAT amount of one rule.
            Assert.Equal(new[] { "8000", "2", "100", "21" }, new[] { "acct_nr", "vat_code", "amount", "vat_amt" }.Select(e => (string)line.Element(e)));

            IBookingService halves = BookingServiceFactory.CreateAbabFileservice(AbabConfig());
            halves.SetBookingType(BookingType.Sales);
            Booking half = Sample.Booking();
            half.BookingRules[0].Amount = 2.5m;
            await halves.DoBooking(half);
            // trn_qty takes the rule's Amount, so 2.5 is written as 2.5.
            Assert.Equal("2.5", (string)Xml(((IFileService)halves).CreateFile()).Descendants("trn_qty").First());

            AbabFileServiceConfig incomplete = AbabConfig();
            incomplete.ObjectCodeDebitor = "";
            // With only ObjectCodeDebitor empty, validation returns exactly that one message.
            Result refused = await BookingServiceFactory.CreateAbabFileservice(incomplete).ValidateConfigSettings();
            Assert.False(refused.Valid);
            Assert.Equal(new[] { "In instellingen geen objectcode debiteur ingevuld" }, refused.Errors);
        }

        [Fact]
        public async Task Twinfield_excel_goes_through_the_spreadsheet_conversion()
        {
            IBookingService service = BookingServiceFactory.CreateTwinfFieldExcelFileService();
            ((IHasPeriod)service).SetPeriod(3);
            ((IHasPeriodYear)service).SetPeriodYear(2024);
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "Twinfield_Vrk", "xlsx");
            Assert.Equal(SoftwareService.Twinfield_Excel_FileService, service.GetName());
            string[][] rows = Sheet(file);
            Assert.Equal("code", rows[0][0]);
            // Period and year are joined as 2024/3, and the date is written as yyyyMMdd. The sales
            // header goes to debit with 175.5, the invariant rendering of a numeric cell.
            Assert.Equal(new[] { "VRK", "EUR", "20240307", "2024/3", "2024001", "", "2024001", "1300", "1001", "", "175.5", "debit", "Factuur 2024001" }, rows[1].Take(13));
            // Rule rows have no relation, go to credit on sales and end with the VAT card.
            Assert.Equal(new[] { "VRK", "EUR", "20240307", "2024/3", "2024001", "", "2024001", "8000", "", "", "100", "credit", "Factuur 2024001", "H" }, rows[2]);

            FileResult purchase = await Sample.BookTwo(BookingServiceFactory.CreateTwinfFieldExcelFileService(), BookingType.Purchase);
            AssertFile(purchase, "Twinfield_Ik", "xlsx");
            // On purchase the header's side, column 11, becomes credit.
            Assert.Equal("credit", Sheet(purchase)[1][11]);
        }

        [Fact]
        public async Task Yob_xml_writes_one_transact_per_rule()
        {
            IBookingService service = BookingServiceFactory.CreateYobFileService();
            ((IHasPeriod)service).SetPeriod(3);
            FileResult file = await Sample.BookTwo(service, BookingType.Purchase);

            AssertFile(file, "Yob-ik", "xml");
            Assert.Equal(SoftwareService.Yob_XML_FileService, service.GetName());
            XElement[] transacts = Xml(file).Descendants("transact").ToArray();
            // Four transacts is one per rule across the two bookings, each with two rules.
            Assert.Equal(4, transacts.Length);
            Assert.Equal(new[] { "1300", "3", "1001", "2024-03-08", "2024001", "8100", "50", "L", "4.50" },
                new[] { "dj_code", "period", "sub_nr", "inv_date", "inv_nr", "acct_nr", "amount", "vat_code", "vat_amt" }.Select(e => (string)transacts[1].Element(e)));
        }

        [Fact]
        public async Task Muis_xml_signs_amounts_by_type_and_carries_period_and_year()
        {
            IBookingService service = BookingServiceFactory.CreateMuisFileService();
            ((IHasPeriod)service).SetPeriod(3);
            ((IHasPeriodYear)service).SetPeriodYear(2024);
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "Muis-vk", "xml");
            Assert.Equal(SoftwareService.Muis_XML_FileService, service.GetName());
            XElement boe = Xml(file).Descendants("boe").ElementAt(1);
            // The second boe is the 8100 rule. bedr holds the booking total 175.50, bedrbtw the
            // VAT negated on sales (-4.50), grb the header ledger and tegrek the rule ledger.
            Assert.Equal(new[] { "175.50", "-4.50", "L", "1001", "VRK", "2024-03-07", "2024001", "1300", "2024", "3", "8100" },
                new[] { "bedr", "bedrbtw", "btw", "deb", "dagb", "dat", "fact", "grb", "jr", "pn", "tegrek" }.Select(e => (string)boe.Element(e)));

            FileResult purchase = await Sample.BookTwo(BookingServiceFactory.CreateMuisFileService(), BookingType.Purchase);
            AssertFile(purchase, "Muis-ik", "xml");
            XElement purchaseBoe = Xml(purchase).Descendants("boe").First();
            // On purchase bedr is negative, bedrbtw is positive, and the relation moves from deb
            // to cre.
            Assert.Equal(new[] { "-175.50", "21", "1001" }, new[] { "bedr", "bedrbtw", "cre" }.Select(e => (string)purchaseBoe.Element(e)));
        }

        [Fact]
        public async Task Visma_eAccounting_csv_writes_a_line_per_rule_including_vat()
        {
            IBookingService service = BookingServiceFactory.CreateVismaEAccountingFileService();
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "Verkoop", "csv");
            Assert.Equal(SoftwareService.VismaEaccounting_CSV_FileService, service.GetName());
            string[] lines = Lines(file);
            // Only the column header line ends with a semicolon.
            Assert.Equal("DebiteurNummer;FactuurNummer;FactuurDatum;Omschrijving;RekeningNummer;Debet;Credit;", lines[0]);
            // One line per rule, with the VAT included in the amount: 100 + 21 = 121 in Credit on
            // sales.
            Assert.Equal("1001;2024001;07-03-2024;Factuur 2024001;8000;;121", lines[1]);
            // lines[4] is the second booking's 8100 rule: 50 + 4.50 = 54,50.
            Assert.Equal("1002;2024002;07-03-2024;Factuur 2024002;8100;;54,50", lines[4]);
        }

        [Fact]
        public async Task Reeleezee_xml_writes_an_invoice_per_rule()
        {
            IBookingService service = BookingServiceFactory.CreateReeleezeeFileService();
            FileResult file = await Sample.BookTwo(service, BookingType.Sales);

            AssertFile(file, "Reeleezee-vk", "xml");
            Assert.Equal(SoftwareService.Reeleezee, service.GetName());
            XElement[] invoices = Xml(file).Element("SalesInvoiceList").Elements("SalesInvoice").ToArray();
            // Four invoices is one per rule across the two bookings.
            Assert.Equal(4, invoices.Length);
            XElement header = invoices[1].Element("Header");
            // invoices[1] is the 8100 rule of the first booking, with price 50 and VAT code L.
            Assert.Equal(new[] { "2024-03-07", "2024001", "50", "L" }, new[] { "DocumentDate", "ReferenceNumber", "Price", "VatCode" }.Select(e => (string)header.Element(e)));
            Assert.Equal(new[] { "1001", "Bakkerij 1001" }, new[] { "ID", "FullName" }.Select(e => (string)invoices[1].Element("Customer").Element(e)));

            Booking noVat = Sample.Booking();
            noVat.BookingRules[1].Btw = null;
            // A rule without Btw is accepted.
            Assert.True((await service.DoBooking(noVat)).Valid);
        }

        [Fact]
        public async Task Without_a_package_every_booking_is_refused()
        {
            // Both services report the name none and refuse every booking with the same single
            // error.
            foreach (IBookingService service in new[] { BookingServiceFactory.CreateNullFileservice(), BookingServiceFactory.CreateExactCSVInclFileservice() })
            {
                service.SetBookingType(BookingType.Sales);
                Result result = await service.DoBookingWithValidation(Sample.Booking());
                Assert.False(result.Valid);
                Assert.Equal(new[] { "Config is niet gekoppeld aan service" }, result.Errors);
                Assert.Equal(SoftwareService.none, service.GetName());
            }
        }
    }
}
