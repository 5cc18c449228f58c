/*
 * Turns each booking into semicolon-separated lines, one per booking rule, and CreateFile writes a
 * fixed header line followed by every stored line as one UTF-8 CSV. No Validation checks are
 * enabled here and no period is used, so the text depends only on the booking and BookingType.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Services.FileService
{
	internal class VismaEaccountingFileService : BookingService, IFileService
	{
		private readonly List<string> _bookings = new List<string>();

		public VismaEaccountingFileService()
		{
			Name = SoftwareService.VismaEaccounting_CSV_FileService;
		}


		private string FileFormatBooking(Booking booking)
		{
			var sb = new StringBuilder();

			foreach (var bookingRule in booking.BookingRules)
			{
				// The total is PriceExclusive plus Btw.Price, each counted as 0 when missing: 100
				// and 21 give 121, while 100 with no VAT gives 100.
				var total = default(decimal);
				if (bookingRule.PriceExclusive.HasValue)
					total += bookingRule.PriceExclusive.Value;

				if (bookingRule.Btw.Price.HasValue)
					total += bookingRule.Btw.Price.Value;

				// Debet stays empty and the total goes in Credit for sales and purchases alike;
				// the decimal is written with the current culture's separator.
				sb.Append($"{booking.Relation.Code};{booking.InvoiceNumber};{booking.InvoiceDate:dd-MM-yyyy};{booking.Description};{bookingRule.Ledger};;{total}\r\n");
			}

			return sb.ToString();
		}

		public FileResult CreateFile()
		{
			var result = new FileResult
			{
				Valid = true
			};

			try
			{
				// Made the naam of the filename based on the credit or debit
				switch (BookingType)
				{
					case BookingType.Sales:
						result.FileName = "Verkoop";
						break;
					case BookingType.Purchase:
						result.FileName = "Inkoop";
						break;
				}

				result.FileExtension = "csv";

				var sb = new StringBuilder();
				var header = new List<string>
					{
						"DebiteurNummer;", "FactuurNummer;", "FactuurDatum;", "Omschrijving;",
						"RekeningNummer;", "Debet;", "Credit;"
					};

				// Each header item carries its own ';', so the header line ends in one, unlike the
				// data lines.
				foreach (var item in header)
				{
					sb.Append(item);
				}

				sb.Append("\r\n");

				// The header goes before the stored bookings without being stored itself, so each
				// further call to CreateFile gives the same file.
				result.Bytes = Encoding.UTF8.GetBytes(sb.ToString() + string.Join(string.Empty, _bookings));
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
			var result = new Result
			{
				Valid = true
			};

			_bookings.Add(FileFormatBooking(booking));

			return Task.FromResult(result);
		}
	}
}
