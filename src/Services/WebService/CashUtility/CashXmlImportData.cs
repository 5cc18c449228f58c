/*
 * Produces base64-encoded Cash XML import documents for either a relation or a booking. The
 * relation path builds a CASH element holding one R101 record of relation fields. The booking path
 * takes its CASH element from CashSharedUtility.CreateImportDataBookingXML. Both paths prepend an
 * XML declaration to the element's text and pass the whole string to ToBase64.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Services.Shared.Cash;
using AccountancyBookingLibrary.Utilities;
using System.Collections.Generic;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Services.WebService.CashUtility
{
    /// <summary>
    /// Class CashXmlImportData created for Cash XML IMP document
    /// </summary>
    internal static class CashXmlImportData
    {
        /// <summary>
        /// Creates the import data relation.
        /// </summary>
        /// <param name="relation">The relation.</param>
        /// <returns>System.String.</returns>
        public static string CreateImportDataRelation(Relation relation)
        {
            XElement cash = new XElement("CASH");

            // Create Relation
            XElement r101 = new XElement("R101");
            // Fields are added in the order listed below, and that order is their order inside
            // R101.
            var data = new List<XElement>();

            // ToUpper is called on Bic, ZipCode, City, Code, Country, Fax, Iban, Kvk and
            // Telephone, so each of them must be non-null or a NullReferenceException is thrown.
            // Email, Mobile, Name and WebsiteUrl keep their case.
            XElement f350 = new XElement("F0350", relation.Bic.ToUpper());
            // Zip code and city share one field joined by a space, so "1234 ab" and "Town" give
            // "1234 AB TOWN", which then passes through SetMaxLenght with 35.
            XElement f107 = new XElement("F0107", (relation.ZipCode.ToUpper() + " " + relation.City.ToUpper()).SetMaxLenght(35));
            XElement f101 = new XElement("F0101", relation.Code.ToUpper().SetMaxLenght(6));
            XElement f125 = new XElement("F0125", relation.Country.ToUpper().SetMaxLenght(35));
            XElement f120 = new XElement("F0120", relation.Email.SetMaxLenght(72));
            XElement f106 = new XElement("F0106", relation.Fax.ToUpper().SetMaxLenght(35));
            // Street and house number are joined by a space and are not upper-cased, unlike the
            // zip code and city field.
            XElement f105 = new XElement("F0105", (relation.Street + " " + relation.HouseNumber).SetMaxLenght(35));
            XElement f110 = new XElement("F0110", relation.Iban.ToUpper().SetMaxLenght(34));
            XElement f1479 = new XElement("F1479", relation.Kvk.ToUpper().SetMaxLenght(12));
            XElement f1197 = new XElement("F1197", relation.Mobile.SetMaxLenght(10));
            XElement f103 = new XElement("F0103", relation.Name.SetMaxLenght(35));
            XElement f108 = new XElement("F0108", relation.Telephone.ToUpper().SetMaxLenght(35));
            XElement f671 = new XElement("F0671", relation.WebsiteUrl.SetMaxLenght(35));

            data.Add(f350);
            data.Add(f107);
            data.Add(f101);
            data.Add(f125);
            data.Add(f120);
            data.Add(f106);
            data.Add(f105);
            data.Add(f110);
            data.Add(f1479);
            data.Add(f1197);
            data.Add(f103);
            data.Add(f108);
            data.Add(f671);

            r101.Add(data);
            cash.Add(r101);

            // XElement.ToString emits no XML declaration, so one is added by hand before encoding.
            return ("<?xml version=\"1.0\"?>" + cash.ToString()).ToBase64();
        }

        /// <summary>
        /// Creates the import data booking.
        /// </summary>
        /// <param name="booking">The booking.</param>
        /// <param name="bookingType">Type of the booking.</param>
        /// <returns>System.String.</returns>
        public static string CreateImportDataBooking(Booking booking, BookingType bookingType)
        {
            // All record building happens in CashSharedUtility; this method only adds the
            // declaration and encodes the text.
            XElement cash = CashSharedUtility.CreateImportDataBookingXML(booking, bookingType);
            return ("<?xml version=\"1.0\"?>" + cash.ToString()).ToBase64();
        }
    }
}
