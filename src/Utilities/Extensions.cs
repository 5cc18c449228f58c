using ClosedXML.Excel;
using Spire.Xls;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Utilities
{
    /// <summary>
    /// helper extentions
    /// </summary>
    internal static class Extensions
    {       
        /// <summary>
        /// Sets the maximum allowed lenght.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        internal static string SetMaxLenght(this string value, int length)
        {
            // Null and empty input come back unchanged. A length at or above the string length
            // leaves it as is, and a negative length makes Substring throw.
            if (!string.IsNullOrEmpty(value) && value.Length > length)
            {
                // Cuts by UTF-16 code units, so a surrogate pair at the boundary can be split in
                // two.
                value = value.Substring(0, length);
            }
            return value;
        }

        /// <summary>
        /// convert a string to base64 string
        /// </summary>
        /// <param name="text">string form</param>
        /// <returns>base 64 coded string</returns>
        internal static string ToBase64(this string text)
        {
            // Text is encoded as UTF-8, so FromBase64 must decode with UTF-8 as well to get the
            // same string back. A null text throws here.
            byte[] textAsBytes = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(textAsBytes);
        }

        /// <summary>
        /// convert base64 string to natural string
        /// </summary>
        /// <param name="text">base 64 string</param>
        /// <returns>natural string</returns>
        internal static string FromBase64(this string text)
        {
            // Input that is not valid base64 throws FormatException. The decoded bytes are read as
            // UTF-8 to match ToBase64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }

        /// <summary>
        /// convert XDocument to XmlDocument
        /// </summary>
        /// <param name="xDocument">X document xml type</param>
        /// <returns>xml document module</returns>
        internal static XmlDocument ToXmlDocument(this XDocument xDocument)
        {
            var xmlDocument = new XmlDocument();
            // The reader streams straight from the XDocument, so no string round trip through
            // serialized XML is needed.
            using (var xmlReader = xDocument.CreateReader())
            {
                xmlDocument.Load(xmlReader);
            }
            return xmlDocument;
        }

        /// <summary>
        /// convert xml document to xdocument
        /// </summary>
        /// <param name="xmlDocument">xml document</param>
        /// <returns>x document xml type</returns>
        internal static XDocument ToXDocument(this XmlDocument xmlDocument)
        {
            using (var nodeReader = new XmlNodeReader(xmlDocument))
            {
                // Skips the XML declaration and any leading whitespace or comments so the load
                // starts at the root element.
                nodeReader.MoveToContent();
                return XDocument.Load(nodeReader);
            }
        }

        /// <summary>
        /// save a closedwbxl to a memory stream
        /// in the given file format
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="ms"></param>
        /// <param name="fileformat"></param>
        internal static void SaveAs(this XLWorkbook wb, MemoryStream ms, FileFormat fileformat)
        {
            // ClosedXML writes its own xlsx format first, and Spire.XLS then reloads that and
            // re-saves it in the requested format.
            var memStream = new MemoryStream();
            // After this save the stream position is at the end, and LoadFromStream reads from
            // the current position, so the stream is rewound first.
            wb.SaveAs(memStream);
            memStream.Position = 0;

            var workbook = new Workbook();
            workbook.LoadFromStream(memStream);
            // Writes into the caller's stream and leaves its position after the written data, so
            // the caller must rewind before reading it.
            workbook.SaveToStream(ms, fileformat);
        }

        /// <summary>
        /// convert a string to an xelement
        /// </summary>
        /// <param name="value">string</param>
        /// <param name="elementName">element name</param>
        /// <returns>xelement</returns>
        internal static XElement ConvertToXelement(this string value, string elementName)
        {
            // Null and empty values give null rather than an empty element, so the result can be
            // added to an XElement and simply be skipped.
            if (!string.IsNullOrEmpty(value))
            {
                return new XElement(elementName, value);
            }            
            return null;
        }

        /// <summary>
        /// Converts to dot number. 
        /// culture info = invariant
        /// </summary>
        /// <param name="number">The number.</param>
        /// <returns></returns>
        internal static string ConvertToDotNumber(this decimal? number)
        {
            if (number.HasValue)
            {
                // Always two decimals with a dot, whatever the thread culture. For example 12.5
                // becomes "12.50" and 3.456 becomes "3.46".
                return number.Value.ToString("0.00", CultureInfo.InvariantCulture);
            }

            // A missing value gives an empty string, not "0.00".
            return string.Empty;
        }

        /// <summary>
        /// Gets the call back URL.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        internal static string GetCallBackUrl(this HttpRequest request)
        {
            if (request == null)
                return string.Empty;

            // ApplicationPath is "/" for an application at the site root. Only a longer path is
            // kept, so the URL gets no double slash.
            string appPath = (request.ApplicationPath?.Length > 1 ? request.ApplicationPath : string.Empty);
            string appUrl = request.Url.GetLeftPart(UriPartial.Authority);
            return appUrl + appPath + "/callback.aspx";            
        }
    }
}
