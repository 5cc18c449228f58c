/*
 * Builds King journal and relation XML exports. Each booking given to DoBookingService becomes one
 * JOURNAALREGELKOP element right away, with one nested JOURNAALREGEL per booking rule, and is kept
 * in JournalRegelKoppen. CreateFile later wraps all collected headers in a single journal post,
 * dates it with the value from SetBookDate, and returns UTF-8 bytes. Sales and purchase differ in
 * debit/credit sides, file names, journal code and invoice number prefix. CreateRelationFile does
 * not use the collected bookings; it writes debtor or creditor records from the list of relations
 * it is given.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Services.FileService
{
    internal class KingWijntjesFileService : BookingService, IFileService, IRelationService, IHasBookDate
    {
        /// <summary>
        /// When the instance handles bookings, description and transaction date validation are
        /// switched on. CreateJOURNAALREGELKOP reads booking.TransactionDate.Value and the
        /// description for every header. Passing false, for a relation-only export, leaves both
        /// checks off.
        /// </summary>
        public KingWijntjesFileService(bool bookingService = true)
        {
            Name = SoftwareService.KingWijntjes_XML_FileService;
            if (bookingService)
            {
                Validation.EnableDescription();
                Validation.EnableTransactionDate();
            }
        }
        /// <summary>
        /// Per-booking elements shared between the header and its rule lines.
        /// CreateJOURNAALREGELKOP assigns them before any rule line is built, and
        /// CreateJOURNAALREGEL reuses them. LINQ to XML clones an element that already has a parent
        /// when it is added again, so each line gets its own copy of the same values.
        /// </summary>
        private XElement JR_BOEKDATUM;
        private XElement JR_VALUTACODE;
        private XElement JR_OMSCHRIJVING;
        private XElement JR_FACTUURNUMMER;
        private XElement JR_FACTUURDATUM;
        /// <summary>
        /// Written to JP_BOEKDATUM. It must be set through SetBookDate before CreateFile, because a
        /// null value makes .Value throw there and the file comes back invalid.
        /// </summary>
        private DateTime? BookDate;

        /// <summary>
        /// Grows by one header per booking and is not cleared here, so CreateFile includes every
        /// booking given to this instance so far.
        /// </summary>
        private readonly List<XElement> JournalRegelKoppen = new List<XElement>();

        protected XElement FileFormatBooking(Booking booking)
        {
            return CreateJOURNAALREGELKOP(booking);
        }
        public FileResult CreateFile()
        {
            FileResult result = new FileResult();
            result.Valid = true;
            try
            {
                XNamespace xs = "http://www.w3.org/2001/XMLSchema";
                XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
                // Only Sales and Purchase get a file name: the "-vk" suffix for sales and "-ik"
                // for purchase.
                switch (BookingType)
                {
                    case BookingType.Sales:
                        result.FileName = "KingWijntjes-vk";
                        break;
                    case BookingType.Purchase:
                        result.FileName = "KingWijntjes-ik";
                        break;
                }
                result.FileExtension = "xml";

                XDocument xdoc = new XDocument();
                XElement root = new XElement("KING_JOURNAAL");

                XElement boekingsgangen = new XElement("BOEKINGSGANGEN");

                XElement boekingsgang = new XElement("BOEKINGSGANG");

                XElement bg_omschrijving = new XElement("BG_OMSCHRIJVING");

                XElement bg_definitief = new XElement("BG_DEFINITIEF");

                XElement journaalposten = new XElement("JOURNAALPOSTEN");

                XElement journaalpost = new XElement("JOURNAALPOST");
                // Any type other than Purchase is written as a sales journal, so Sales gives
                // VERKOOP.
                string code = BookingType == BookingType.Purchase ? "INKOOP" : "VERKOOP";
                journaalpost.Add(new XElement("JP_DAGBOEKCODE", code));
                // Dates are written as four-digit year, two-digit month and two-digit day, joined
                // by hyphens.
                journaalpost.Add(new XElement("JP_BOEKDATUM", string.Format("{0:yyyy-MM-dd}", BookDate.Value)));
                XElement journaalregels = new XElement("JOURNAALREGELS");

                // All collected headers go into one JOURNAALREGELS element under a single journal
                // post, so every booking in the file shares the one book date.
                foreach (XElement journaalRegelKop in JournalRegelKoppen)
                {
                    journaalregels.Add(journaalRegelKop);
                }

                journaalpost.Add(journaalregels);
                journaalposten.Add(journaalpost);

                // BG_OMSCHRIJVING and BG_DEFINITIEF are added without content, so they are written
                // as empty elements.
                boekingsgang.Add(bg_omschrijving);
                boekingsgang.Add(bg_definitief);
                boekingsgang.Add(journaalposten);
                boekingsgangen.Add(boekingsgang);
                root.Add(boekingsgangen);
                xdoc.Add(root);
                // XDocument.ToString leaves out any declaration, and none is set here, so the
                // output starts directly at KING_JOURNAAL.
                string xml = xdoc.ToString();
                result.Bytes = Encoding.UTF8.GetBytes(xml);
            }
            catch (Exception)
            {
                // Any exception while building, such as a null BookDate, does not propagate. It
                // becomes an invalid result carrying one Dutch error message.
                result.Valid = false;
                result.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }
            return result;
        }

        protected override Task<Result> DoBookingService(Booking booking)
        {
            Result result = new Result();

            result.Valid = true;

            // The XML for this booking is built now, so the booking's fields are read at this
            // moment; serialization only happens later in CreateFile.
            JournalRegelKoppen.Add(FileFormatBooking(booking));

            return Task.FromResult(result);
        }

        public void SetBookDate(DateTime? bookDate)
        {
            BookDate = bookDate;
        }

        private static XElement CreateJR_REKENINGNUMMER(string relationCode)
        {
            return new XElement("JR_REKENINGNUMMER", relationCode);
        }
        private static XElement CreateJR_BOEKDATUM(DateTime invoiceDate)
        {
            return new XElement("JR_BOEKDATUM", string.Format("{0:yyyy-MM-dd}", invoiceDate));
        }
        /// <summary>
        /// Header side: a purchase header is credited (CRED) and any other type is debited (DEB).
        /// CreateJR_BOEKZIJDERegel gives the opposite side for rule lines, so a header and its
        /// lines sit on opposite sides.
        /// </summary>
        private static XElement CreateJR_BOEKZIJDEKopRegel(BookingType bookingtype)
        {
            var soort = bookingtype == BookingType.Purchase ? "CRED" : "DEB";
            return new XElement("JR_BOEKZIJDE", soort);
        }
        private static XElement CreateJR_BOEKZIJDERegel(BookingType bookingtype)
        {
            var soort = bookingtype == BookingType.Purchase ? "DEB" : "CRED";
            return new XElement("JR_BOEKZIJDE", soort);
        }
        private static XElement CreateJR_VALUTACODE()
        {
            return new XElement("JR_VALUTACODE", "EUR");
        }
        private static XElement CreateJR_VALUTABEDRAG(decimal price)
        {
            return new XElement("JR_VALUTABEDRAG", price);
        }
        private static XElement CreateJR_OMSCHRIJVING(string description)
        {
            return new XElement("JR_OMSCHRIJVING", description);
        }
        /// <summary>
        /// Sales numbers get the prefix "VS" and all other types get "S". Invoice "1001" becomes
        /// "VS1001" in a sales file and "S1001" in a purchase file.
        /// </summary>
        private static XElement CreateJR_FACTUURNUMMER(string invoiceNumber, BookingType type)
        {
            var prefix = type == BookingType.Sales ? "VS" : "S";
            return new XElement("JR_FACTUURNUMMER", prefix + invoiceNumber);
        }
        private static XElement CreateJR_FACTUURDATUM(DateTime invoiceDate)
        {
            return new XElement("JR_FACTUURDATUM", string.Format("{0:yyyy-MM-dd}", invoiceDate));
        }
        /// <summary>
        /// VAT sub-account for one rule. It holds the VAT code from btw.Card and the VAT amount
        /// btw.Price in euro. Its side matches the rule lines: DEB for purchase, CRED otherwise.
        /// </summary>
        private XElement CreateHULPREKENING(Btw btw)
        {
            XElement result = new XElement("HULPREKENING");

            result.Add(new XElement("HULP_SOORT", "BTW"));

            result.Add(new XElement("HULP_BTWCODE", btw.Card));

            var soort = BookingType == BookingType.Purchase ? "DEB" : "CRED";

            result.Add(new XElement("HULP_BOEKZIJDE", soort));

            result.Add(new XElement("HULP_VALUTACODE", "EUR"));

            result.Add(new XElement("HULP_VALUTABEDRAG", btw.Price));

            return result;
        }
        private XElement CreateJOURNAALREGEL(BookingRule bookingRule)
        {
            XElement result = new XElement("JOURNAALREGEL");
            result.Add(CreateJR_REKENINGNUMMER(bookingRule.Ledger));
            // Only sales rule lines repeat the booking date. Purchase lines go straight from the
            // account number to the side.
            if (BookingType == BookingType.Sales)
            {
                result.Add(JR_BOEKDATUM);
            }
            result.Add(CreateJR_BOEKZIJDERegel(BookingType));
            result.Add(JR_VALUTACODE);
            // Each rule line carries its amount excluding VAT. PriceExclusive must have a value,
            // or .Value throws.
            result.Add(CreateJR_VALUTABEDRAG(bookingRule.PriceExclusive.Value));
            result.Add(JR_OMSCHRIJVING);
            result.Add(JR_FACTUURNUMMER);
            result.Add(JR_FACTUURDATUM);

            // Rules without VAT get no HULPREKENING element.
            if (bookingRule.Btw != null)
            {
                result.Add(CreateHULPREKENING(bookingRule.Btw));
            }

            return result;
        }
        /// <summary>
        /// Must run before CreateJOURNAALREGEL for the same booking, because it assigns the shared
        /// JR_ fields that the rule lines reuse. The header account is the relation code and the
        /// amount is the full invoice price. For example, an invoice of 121 with one rule of 100
        /// and VAT 21 gives a header of 121 on one side, and a rule of 100 plus a VAT sub-account
        /// of 21 on the other.
        /// </summary>
        private XElement CreateJOURNAALREGELKOP(Booking booking)
        {
            XElement result = new XElement("JOURNAALREGELKOP");

            JR_BOEKDATUM = CreateJR_BOEKDATUM(booking.TransactionDate.Value);
            JR_VALUTACODE = CreateJR_VALUTACODE();
            JR_OMSCHRIJVING = CreateJR_OMSCHRIJVING(booking.Description);
            JR_FACTUURNUMMER = CreateJR_FACTUURNUMMER(booking.InvoiceNumber, BookingType);
            JR_FACTUURDATUM = CreateJR_FACTUURDATUM(booking.InvoiceDate.Value);

            result.Add(CreateJR_REKENINGNUMMER(booking.Relation.Code));
            result.Add(JR_BOEKDATUM);
            result.Add(CreateJR_BOEKZIJDEKopRegel(BookingType));
            result.Add(JR_VALUTACODE);
            result.Add(CreateJR_VALUTABEDRAG(booking.InvoicePrice.Value));
            result.Add(JR_OMSCHRIJVING);
            result.Add(JR_FACTUURNUMMER);
            result.Add(JR_FACTUURDATUM);

            foreach (BookingRule bookingRule in booking.BookingRules)
            {
                result.Add(CreateJOURNAALREGEL(bookingRule));
            }

            return result;
        }

        /// <summary>
        /// Writes debtors for Sales and creditors for any other type, one record per relation. An
        /// empty list gives a root holding only an empty DEBITEUREN or CREDITEUREN element.
        /// </summary>
        public Task<FileResult> CreateRelationFile(List<Relation> relations)
        {
            FileResult result = new FileResult();

            result.Valid = true;

            result.FileExtension = "xml";

            switch (BookingType)
            {
                case BookingType.Sales:
                    result.FileName = "KingWijntjes-deb";
                    break;
                case BookingType.Purchase:
                    result.FileName = "KingWijntjes-cred";
                    break;
            }

            try
            {
                XDocument xdoc = new XDocument();
                // The declaration is set here so it can be prepended by hand later, because
                // XDocument.ToString leaves it out.
                xdoc.Declaration = new XDeclaration("1.0", "utf-8", null);

                XElement root = BookingType == BookingType.Sales ?
                    new XElement("KING_DEBITEUREN") :
                    new XElement("KING_CREDITEUREN");
                XElement rekeningen = BookingType == BookingType.Sales ?
                    new XElement("DEBITEUREN") : new XElement("CREDITEUREN");

                foreach (Relation relation in relations)
                {
                    XElement rekening = BookingType == BookingType.Sales ?
                        new XElement("DEBITEUR") :
                        new XElement("CREDITEUR");

                    rekening.Add(new XElement("NAW_NUMMER", relation.Code));
                    rekening.Add(new XElement("NAW_ZOEKCODE", relation.SearchCode));
                    // Payment condition, currency, VAT code and language code are the same fixed
                    // values for every relation.
                    rekening.Add(new XElement("NAW_BETALINGSCONDITIE", 1));
                    rekening.Add(new XElement("NAW_VALUTACODE", "Eur"));
                    rekening.Add(new XElement("NAW_BTWCODE", 1));
                    rekening.Add(new XElement("NAW_TAALCODE", "N"));

                    // Dots are stripped from the VAT number, so "NL12.34" becomes "NL1234". A null
                    // or empty number leaves the element out.
                    if (!string.IsNullOrEmpty(relation.VatNumber))
                    {
                        rekening.Add(new XElement("NAW_BTWNUMMER", relation.VatNumber.Replace(".", string.Empty)));
                    }

                    XElement adres = new XElement("NAW_VESTIGINGADRES");

                    adres.Add(new XElement("ADR_NAAM1", relation.Name));
                    adres.Add(new XElement("ADR_STRAAT", relation.Street));
                    adres.Add(new XElement("ADR_HUISNUMMER", relation.HouseNumber));
                    adres.Add(new XElement("ADR_POSTCODE", relation.ZipCode));
                    adres.Add(new XElement("ADR_WOONPLAATS", relation.City));
                    adres.Add(new XElement("ADR_LAND", relation.Country));
                    adres.Add(new XElement("ADR_EMAIL"));
                    adres.Add(new XElement("ADR_TELEFOON"));

                    rekening.Add(adres);

                    // nog de extra adressen
                    foreach (var extraAdres in relation.Adresses)
                    {
                        // Each extra address becomes another NAW_VESTIGINGADRES that repeats the
                        // relation's own name. If Adresses is null the loop throws, and the whole
                        // file is marked invalid.
                        XElement adresExtra = new XElement("NAW_VESTIGINGADRES");

                        adresExtra.Add(new XElement("ADR_NAAM1", relation.Name));
                        adresExtra.Add(new XElement("ADR_STRAAT", extraAdres.Street));
                        adresExtra.Add(new XElement("ADR_HUISNUMMER", extraAdres.HouseNumber));
                        adresExtra.Add(new XElement("ADR_POSTCODE", extraAdres.ZipCode));
                        adresExtra.Add(new XElement("ADR_WOONPLAATS", extraAdres.City));
                        adresExtra.Add(new XElement("ADR_LAND", extraAdres.Country));
                        adresExtra.Add(new XElement("ADR_EMAIL"));
                        adresExtra.Add(new XElement("ADR_TELEFOON"));

                        rekening.Add(adresExtra);
                    }

                    rekeningen.Add(rekening);
                }
                root.Add(rekeningen);
                xdoc.Add(root);
                // The declaration and the document body are joined with CRLF before UTF-8
                // encoding.
                var xml = xdoc.Declaration.ToString() + "\r\n" + xdoc.ToString();
                result.Bytes = Encoding.UTF8.GetBytes(xml);
            }
            catch
            {
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij aanmaken van klantenbestand");
            }
            return Task.FromResult(result);
        }
    }
}
