/*
 * Turns bookings into Reeleezee sales-invoice XML. DoBookingService passes each booking through
 * FileFormatBooking and CreateSalesInvoice. Those build one SalesInvoice element per booking rule,
 * each holding a Header made from the booking and that rule and a Customer made from the booking's
 * relation, and append them to SalesInvoices. The list lives as long as the instance and is not
 * cleared in this class. CreateFile, called after the bookings, places every element gathered so
 * far under one SalesInvoiceList root and returns it as UTF-8 bytes.
 */
namespace AccountancyBookingLibrary.Services.FileService
{
    using AccountancyBookingLibrary.Entities;
    using AccountancyBookingLibrary.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    /// <summary>
    /// The reeleezee software file service.
    /// </summary>
    internal class ReeleezeeSoftwareFileService : BookingService, IFileService
    {
        /// <summary>
        /// The sales invoices.
        /// </summary>
        private readonly List<XElement> SalesInvoices = new List<XElement>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ReeleezeeSoftwareFileService"/> class.
        /// </summary>
        /// <param name="bookingService">
        /// Whether the service is used for bookings.
        /// </param>
        public ReeleezeeSoftwareFileService(bool bookingService = true)
        {
            this.Name = SoftwareService.Reeleezee;
            if (bookingService)
            {
            }
        }

        /// <summary>
        /// The file format booking.
        /// </summary>
        /// <param name="booking">
        /// The booking.
        /// </param>
        /// <returns>
        /// The<see cref="List"/>.
        /// </returns>
        protected List<XElement> FileFormatBooking(Booking booking)
        {
            // One element comes back per booking rule, so a booking without rules adds nothing to
            // the file.
            return this.CreateSalesInvoice(booking);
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
                XNamespace schemaPrefix = @"http://www.w3.org/2001/XMLSchema";
                XNamespace instancePrefix = @"http://www.w3.org/2001/XMLSchema-instance";
                // Any other BookingType leaves FileName as the new FileResult set it, while the
                // extension and content are still produced.
                switch (this.BookingType)
                {
                    case BookingType.Sales:
                        fileResult.FileName = "Reeleezee-vk";
                        break;
                    case BookingType.Purchase:
                        fileResult.FileName = "Reeleezee-ik";
                        break;
                }

                fileResult.FileExtension = "xml";
                var xDoc = new XDocument();

                var rootElement = new XElement("SalesInvoiceList");

                // On a repeat call the stored elements already belong to the root of the earlier
                // call. XContainer.Add then adds copies instead of moving them, so each call
                // yields the same document.
                foreach (var el in this.SalesInvoices)
                {
                    rootElement.Add(el);
                }
                xDoc.Add(rootElement);

                // XDocument.ToString gives indented XML with no XML declaration, and
                // Encoding.UTF8.GetBytes adds no byte order mark.
                string xml = xDoc.ToString();
                fileResult.Bytes = Encoding.UTF8.GetBytes(xml);
            }
            catch (Exception)
            {
                // Any exception while building marks the result invalid with a fixed Dutch
                // message; a FileName set before the failure stays on the result.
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
            // Always valid, because no checks run here. A null Relation surfaces as an exception
            // from CreateCustomer, not as an invalid Result.
            Result result = new Result();
            result.Valid = true;

            this.SalesInvoices.AddRange(this.FileFormatBooking(booking));
            return Task.FromResult(result);
        }

        private XElement CreateHeader(Booking booking, BookingRule bookingRule)
        {
            XElement header = new XElement("Header");

            // A null InvoiceDate formats to an empty string, giving an empty DocumentDate element.
            header.Add(new XElement("DocumentDate", string.Format("{0:yyyy-MM-dd}", booking.InvoiceDate)));
            header.Add(new XElement("ReferenceNumber", booking.InvoiceNumber));
            // Status and PriceIncudeVat are the same constants for every rule.
            header.Add(new XElement("Status", 2));
            // XElement writes a decimal in invariant form, so 100,5 under a comma culture appears
            // as 100.5; a null price gives an empty element.
            header.Add(new XElement("Price", bookingRule.PriceExclusive));
            header.Add(new XElement("PriceIncudeVat", 1));
            // When the rule has no Btw, the VatCode element is written empty.
            header.Add(new XElement("VatCode", bookingRule.Btw?.Card));

            return header;
        }

        private XElement CreateCustomer(Relation relation)
        {
            XElement customer = new XElement("Customer");
            customer.Add(new XElement("ID", relation.Code));
            customer.Add(new XElement("FullName", relation.Name));
            customer.Add(new XElement("Street", relation.Street));
            customer.Add(new XElement("Postalcode", relation.ZipCode));
            customer.Add(new XElement("City", relation.City));
            return customer;
        }

        private List<XElement> CreateSalesInvoice(Booking booking)
        {
            var salesInvoices = new List<XElement>();

            foreach (var bookingRule in booking.BookingRules)
            {
                XElement salesInvoice = new XElement("SalesInvoice");
                salesInvoice.Add(this.CreateHeader(booking, bookingRule));
                // Every SalesInvoice of one booking repeats the same customer data.
                salesInvoice.Add(this.CreateCustomer(booking.Relation));
                salesInvoices.Add(salesInvoice);
            }

            return salesInvoices;
        }
    }
}
