/*
 * Turns each booking rule into a transact XML element and keeps them in Transacts; CreateFile
 * wraps them all in one VFPData root under a UTF-8 declaration. Booking-level data such as
 * customer card, period, description and relation code is repeated in every rule's element. Period
 * is read when a booking is added, so SetPeriod must come before the bookings it applies to.
 * CreateRelationFile writes a separate quoted CSV of relations.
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
	internal class YobFileService : BookingService, IFileService, IRelationService, IHasPeriod
	{
		/// <summary>
		/// Amount of bookings executed
		/// </summary>
		private int Bookings;

		/// <summary>
		/// Period of the booking
		/// </summary>
		private int? Period;

		/// <summary>
		/// All bookings in .xml format
		/// </summary>
		private readonly List<XElement> Transacts = new List<XElement>();

		public YobFileService(bool bookingService = true)
		{
			Name = SoftwareService.Yob_XML_FileService;

			if (bookingService)
			{
				Validation.EnableCustomerCard();
				Validation.EnableTransactionDate();
			}
		}

		/// <summary>
		/// Create booking to XML
		/// </summary>
		private List<XElement> CreateBooking(Booking booking)
		{
			var bookings = new List<XElement>();
			foreach (var bookingRule in booking.BookingRules)
			{
				var transact = new XElement("transact");
				transact.Add(new XElement("dj_code", booking.CustomerCard));
				// A null Period gives an empty period element.
				transact.Add(new XElement("period", Period));
				transact.Add(new XElement("hdr_desc", booking.Description));
				transact.Add(new XElement("sub_nr", booking.Relation.Code));
				// The date comes from TransactionDate, formatted yyyy-MM-dd, and not from
				// InvoiceDate.
				transact.Add(new XElement("inv_date", string.Format("{0:yyyy-MM-dd}", booking.TransactionDate)));
				transact.Add(new XElement("inv_nr", booking.InvoiceNumber));
				transact.Add(new XElement("acct_nr", bookingRule.Ledger));
				transact.Add(new XElement("trn_desc", booking.Description));
				// Each rule element carries the rule's own amount excluding VAT; the VAT goes in
				// vat_amt.
				transact.Add(new XElement("amount", bookingRule.PriceExclusive));
				transact.Add(new XElement("vat_code", bookingRule.Btw.Card));
				transact.Add(new XElement("vat_amt", bookingRule.Btw.Price));
				// cost_code and pc_code are always written empty.
				transact.Add(new XElement("cost_code"));
				transact.Add(new XElement("pc_code"));

				bookings.Add(transact);
			}

			return bookings;
		}

		/// <summary>
		/// Create .xml file from the bookings
		/// </summary>
		public FileResult CreateFile()
		{
			var result = new FileResult();
			result.Valid = true;

			try
			{
				// Made the naam of the filename based on the credit or debit
				switch (BookingType)
				{
					case BookingType.Sales:
						result.FileName = "Yob-vk";
						break;
					case BookingType.Purchase:
						result.FileName = "Yob-ik";
						break;
				}

				result.FileExtension = "xml";

				var doc = new XDocument();
				doc.Declaration = new XDeclaration("1.0", "utf-8", null);
				var vfpData = new XElement("VFPData");

				// Transacts is not cleared, so each call includes every booking added so far.
				foreach (var transact in Transacts)
				{
					vfpData.Add(transact);
				}

				doc.Add(vfpData);

				// XDocument.ToString leaves out the declaration, so it is put in front by hand,
				// followed by CRLF.
				var xmlBooking = doc.Declaration + "\r\n" + doc.ToString();
				result.Bytes = Encoding.UTF8.GetBytes(xmlBooking);

			}
			catch (Exception)
			{
				result.Valid = false;
				result.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
			}

			return result;
		}

		protected override Task<Result> DoBookingService(Booking booking)
		{
			var result = new Result();
			result.Valid = true;

			// Add the booking to: Transacts
			Transacts.AddRange(CreateBooking(booking));
			Bookings++;

			return Task.FromResult(result);
		}

		public void SetPeriod(int? period)
		{
			Period = period;
		}

		public Task<FileResult> CreateRelationFile(List<Relation> relations)
		{
			var csvResult = new FileResult();
			csvResult.Valid = true;
			csvResult.FileExtension = "csv";
			var customers = new List<string>();

			switch (BookingType)
			{
				case BookingType.Sales:
					csvResult.FileName = "Yob-deb";
					break;
				case BookingType.Purchase:
					csvResult.FileName = "Yob-cred";
					break;
			}

			#region Klanten

			try
			{
				var customer = string.Empty;

				// Same layout as the Exact relation file: values are quoted without doubling inner
				// quotes, and no header is written.
				foreach (var relation in relations)
				{
					customer = "\"" + relation.Code + "\","
								 + "\"" + relation.Name + "\","
								 + "\"" + relation.Street + " " + relation.HouseNumber + "\",\"\","
								 + "\"" + relation.ZipCode + "\",\"" + relation.City + "\",\"\",\"" + relation.SearchCode + "\",\"\",";
					customer += "\"" + relation.Telephone + "\",\"" + relation.Fax + "\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"" + relation.Iban + "\",\"" + relation.Bic + "\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",,\"\"";
					customer += ",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",,\"\",\"" + relation.Email + "\",\"\",,,,,,,,,,\"\",\"" + relation.VatNumber + "\",\"\",\"\"\r\n";

					customers.Add(customer);
				}

				csvResult.Bytes = Encoding.UTF8.GetBytes(string.Join(string.Empty, customers));

			}
			catch (Exception)
			{
				csvResult.Valid = false;
				csvResult.Errors.Add("Er is iets fout gegaan bij aanmaken van klantenbestand");
			}

			#endregion

			return Task.FromResult(csvResult);
		}
	}
}
