/*
 * Builds iMuis XML exports. DoBookingService passes each booking to CreateBooking, which turns it
 * into one boe element per booking rule and appends them to Boe; CreateFile then wraps all of them
 * in a boekingsregels root. CreateBooking reads the period and year from SetPeriod and
 * SetPeriodYear, so these must be set before bookings arrive. CreateRelationFile separately writes
 * debtor or creditor records from a relation list. Both file builders prepend a declaration and
 * fix the schema-location attribute name in the serialized text.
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
    internal class MuisFileService : BookingService, IFileService, IRelationService, IHasPeriod, IHasPeriodYear
    {
        /// <summary>
        /// When true, journal code and customer card validation are enabled. Those fields are
        /// written into every line as dagb and grb.
        /// </summary>
        public MuisFileService(bool bookingService = true)
        {
            Name = SoftwareService.Muis_XML_FileService;
            if (bookingService)
            {
                Validation.EnableJournalCode();
                Validation.EnableCustomerCard();
            }
        }

        private int Bookings;
        /// <summary>
        /// Read when each booking is converted. Changing them afterwards does not alter elements
        /// that were already built.
        /// </summary>
        private int? Period;
        private int? PeriodYear;
        private readonly List<XElement> Boe = new List<XElement>();

        /// <summary>
        /// Purchase bookings get their invoice price negated, and sales bookings get the VAT price
        /// of each rule negated. For example, a purchase of 121 becomes -121, and a sales VAT of 21
        /// becomes -21. The booking object is changed in place, so the caller sees the new signs,
        /// and converting the same booking twice flips them back. Each rule becomes one boe element
        /// carrying the full invoice price, while the ledger and VAT fields differ per rule.
        /// </summary>
        private List<XElement> CreateBooking(Booking booking)
        {
            int moneyMultiplyer = -1;

            List<XElement> journaalregels = new List<XElement>();

            int rg = 0;

            // negatief bedrag invullen wanneer inkoopboeking
            if (BookingType == BookingType.Purchase)
            {
                booking.InvoicePrice *= moneyMultiplyer;
            }

            if (BookingType == BookingType.Sales)
            {
                foreach (var bookingRule in booking.BookingRules)
                {
                    if (bookingRule.Btw != null)
                    {
                        bookingRule.Btw.Price *= moneyMultiplyer;
                    }
                }
            }

            // nu de rules toevoegen.
            foreach (BookingRule bookingRule in booking.BookingRules)
            {
                XElement boe = new XElement("boe");

                boe.Add(new XElement("adm", 0));
                boe.Add(new XElement("autoboe", "J"));
                boe.Add(new XElement("bedr", booking.InvoicePrice));
                boe.Add(new XElement("bedrboek", booking.InvoicePrice));
                // When a rule has no VAT, null content produces empty bedrbtw, bedrbtwber and btw
                // elements rather than omitting them.
                boe.Add(new XElement("bedrbtw", bookingRule.Btw?.Price));
                boe.Add(new XElement("bedrbtwber", bookingRule.Btw?.Price));
                boe.Add(new XElement("bedrbtwglad", 0));
                boe.Add(new XElement("bedrincl", booking.InvoicePrice));
                boe.Add(new XElement("btw", bookingRule.Btw?.Card));
                // The relation code goes into cre for purchase and deb otherwise, and is repeated
                // in rek.
                boe.Add(BookingType == BookingType.Purchase ?
                    new XElement("cre", booking.Relation.Code) :
                    new XElement("deb", booking.Relation.Code));

                boe.Add(new XElement("dagb", booking.JournalCode));
                // A null InvoiceDate formats as an empty string, giving an empty dat element.
                boe.Add(new XElement("dat", string.Format("{0:yyyy-MM-dd}", booking.InvoiceDate)));
                // Every line is marked D. The direction is carried only by the signs set above.
                boe.Add(new XElement("dc", "D"));
                boe.Add(new XElement("fact", booking.InvoiceNumber));
                boe.Add(new XElement("grb", booking.CustomerCard));
                boe.Add(new XElement("jr", PeriodYear));
                boe.Add(new XElement("omschr", booking.Description));
                boe.Add(new XElement("pn", Period));
                boe.Add(new XElement("rek", booking.Relation.Code));
                // Numbers the lines within this booking from 0, so a booking with three rules
                // gives 0, 1 and 2, and the count restarts for each booking.
                boe.Add(new XElement("rg", rg));
                boe.Add(new XElement("tegrek", bookingRule.Ledger));
                journaalregels.Add(boe);
                rg++;
            }
            return journaalregels;
        }
        public FileResult CreateFile()
        {
            FileResult result = new FileResult();

            result.Valid = true;

            try
            {
                switch (BookingType)
                {
                    case BookingType.Sales:
                        result.FileName = "Muis-vk";
                        break;
                    case BookingType.Purchase:
                        result.FileName = "Muis-ik";
                        break;
                }

                result.FileExtension = "xml";

                XNamespace xs = "http://www.w3.org/2001/XMLSchema";
                XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

                XDocument xdoc = new XDocument();
                xdoc.Declaration = new XDeclaration("1.0", "utf-8", null);

                // A local name containing a colon would make XName throw, so a placeholder name
                // without one is used. After serialization it is replaced in the text with
                // xsi:noNamespaceSchemaLocation, which uses the xsi prefix declared on the root.
                XAttribute xnonamespaceSchemaLocation = new XAttribute("xsinoNamespaceSchemaLocation", "imuis_boekingsregel.xsd");

                XElement root = new XElement("boekingsregels",
                    new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                    new XAttribute(XNamespace.Xmlns + "xsd", xs),
                    xnonamespaceSchemaLocation,
                    new XAttribute("schemaVersion", 1971),
                    new XAttribute("ignoreSchemaVersion", "true"));

                // Lines from every booking converted so far are added in order of arrival; Boe is
                // not cleared here.
                foreach (XElement boeValue in Boe)
                {
                    root.Add(boeValue);
                }

                xdoc.Add(root);

                // XDocument.ToString leaves out the declaration, so it is prepended with CRLF
                // before the attribute name is patched.
                string xml = xdoc.Declaration.ToString() + "\r\n" + xdoc.ToString();
                xml = xml.Replace("xsinoNamespaceSchemaLocation", "xsi:noNamespaceSchemaLocation");

                result.Bytes = Encoding.UTF8.GetBytes(xml);
            }
            catch
            {
                result.Valid = false;
                result.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }
            return result;
        }
        protected override Task<Result> DoBookingService(Booking booking)
        {
            Result result = new Result();

            result.Valid = true;

            Boe.AddRange(CreateBooking(booking));

            Bookings++;

            return Task.FromResult(result);
        }

        public void SetPeriod(int? period)
        {
            Period = period;
        }
        public void SetPeriodYear(int? year)
        {
            PeriodYear = year;
        }
        public Task<FileResult> CreateRelationFile(List<Relation> relations)
        {

            FileResult result = new FileResult();

            result.Valid = true;

            result.FileExtension = "xml";

            switch (BookingType)
            {
                case BookingType.Sales:
                    result.FileName = "Muis-deb";
                    break;
                case BookingType.Purchase:
                    result.FileName = "Muis-cred";
                    break;
            }

            try
            {
                XDocument xdoc = new XDocument();
                xdoc.Declaration = new XDeclaration("1.0", "utf-8", null);

                XNamespace xs = "http://www.w3.org/2001/XMLSchema";
                XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

                // The schema file depends on the type: imuis_debiteur.xsd for Sales and
                // imuis_crediteur.xsd for anything else.
                XAttribute xnonamespaceSchemaLocation = BookingType == BookingType.Sales ?
                    new XAttribute("xsinoNamespaceSchemaLocation", "imuis_debiteur.xsd") :
                    new XAttribute("xsinoNamespaceSchemaLocation", "imuis_crediteur.xsd");

                string boektype = BookingType == BookingType.Sales ? "debiteuren" : "crediteuren";

                XElement root = new XElement(boektype,
                    new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                    new XAttribute(XNamespace.Xmlns + "xsd", xs),
                    xnonamespaceSchemaLocation,
                    new XAttribute("schemaVersion", 1971),
                    new XAttribute("ignoreSchemaVersion", "true"));

                foreach (Relation relation in relations)
                {
                    XElement rekening = BookingType == BookingType.Sales ?
                        new XElement("deb") :
                        new XElement("cre");

                    rekening.Add(new XElement("aanhef"));
                    // adres joins street and house number with a space, so "Main" and "12" give
                    // "Main 12". The street is also written on its own in straat.
                    rekening.Add(new XElement("adres", relation.Street + " " + relation.HouseNumber));
                    rekening.Add(new XElement("betcond", relation.PaymentTerm));
                    rekening.Add(new XElement("bnkiban", relation.Iban));
                    rekening.Add(new XElement("btwnr", relation.VatNumber));

                    // dageerstectr is written only for debtors.
                    if (BookingType == BookingType.Sales)
                    {
                        rekening.Add(new XElement("dageerstectr", 0));
                    }

                    rekening.Add(new XElement("kvknr", relation.Kvk));
                    rekening.Add(new XElement("naam", relation.Name));
                    rekening.Add(new XElement("nr", relation.Code));
                    rekening.Add(new XElement("plaats", relation.City));
                    rekening.Add(new XElement("postcd", relation.ZipCode));
                    rekening.Add(new XElement("sluitrek", relation.ClosingAccount));
                    rekening.Add(new XElement("straat", relation.Street));
                    rekening.Add(new XElement("zksl", relation.SearchCode));

                    root.Add(rekening);
                }
                xdoc.Add(root);
                string xml = xdoc.Declaration.ToString() + "\r\n" + xdoc.ToString();

                xml = xml.Replace("xsinoNamespaceSchemaLocation", "xsi:noNamespaceSchemaLocation");

                result.Bytes = Encoding.UTF8.GetBytes(xml);
            }
            catch
            {
                // Any exception, for example from a null relation in the list, makes the whole
                // relation file invalid with one Dutch error message.
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij aanmaken van klantenbestand");
            }
            return Task.FromResult(result);
        }
    }
}
