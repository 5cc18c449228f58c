/*
 * Gathers one XML element per booking, built by CashSharedUtility for the current booking type.
 * CreateFile writes them one after another as UTF-8 text, with file name Cash and extension xml.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Shared.Cash;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Services.FileService
{
    internal class CashFileService : BookingService, IFileService
    {
        #region private_fields
        private readonly List<XElement> Bookings = new List<XElement>();
        #endregion

        #region constructor
        public CashFileService()
        {
            Name = SoftwareService.cashfile;
        }
        #endregion

        /// <summary>
        /// There is no try/catch around building the bytes.
        /// </summary>
        public FileResult CreateFile()
        {
            var returnValue = new FileResult();
            returnValue.Valid = true;
            returnValue.FileExtension = "xml";
            returnValue.FileName = "Cash";

            // Each element is followed by CRLF, with no shared root or declaration, so the output
            // is a series of XML fragments rather than a single document.
            StringBuilder result = new StringBuilder();
            foreach (var booking in Bookings)
            {
                result.Append(booking.ToString() + "\r\n");
            }
            returnValue.Bytes = Encoding.UTF8.GetBytes(result.ToString());
            return returnValue;
        }


        protected override Task<Result> DoBookingService(Booking booking)
        {
            var result = new Result();
            result.Valid = true;

            // The Result is always valid; the element is kept until CreateFile writes it.
            Bookings.Add(CashSharedUtility.CreateImportDataBookingXML(booking, BookingType));

            return Task.FromResult(result);
        }
    }
}
