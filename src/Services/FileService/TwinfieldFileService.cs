/*
 * Collects each booking as semicolon-separated text lines, then in CreateFile splits them back
 * into cells of an Excel workbook under a fixed header row. Every booking gives one line for the
 * whole invoice and one line per booking rule, with debit and credit swapped between the two by
 * BookingType. Period and PeriodYear are read when a booking is added, so SetPeriod and
 * SetPeriodYear must be called first. CreateRelationFile writes a separate CSV of relations,
 * quoting a value only when it holds a comma or a quote.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Utilities;
using ClosedXML.Excel;
using Spire.Xls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Services.FileService
{
	internal class TwinfieldFileService : BookingService, IFileService, IRelationService, IHasPeriod, IHasPeriodYear
	{
		/// <summary>
		/// Fourteen column names; both line builders emit exactly fourteen ';'-separated fields in
		/// this order, which puts bedrag in column K.
		/// </summary>
		private readonly static string Header = "code,valuta,factuurdatum,periode,factuurnummer,vervaldatum,nummer,grtboekrek,rel_kpl,prj_activa,bedrag,debitcredit,omschrijving,btwcode";
		private int? Period;
		private int? PeriodYear;
		protected List<string> Bookings = new List<string>();

		public TwinfieldFileService(bool bookingService = true)
		{
			Name = SoftwareService.Twinfield_Excel_FileService;

			if (bookingService)
			{
				Validation.EnableCustomerCard();
				Validation.EnableJournalCode();
				Validation.EnableBookNumber();
			}
		}

		/// <summary>
		///	Creates a booking with ; separator
		/// </summary>
		protected string CreateBooking(Booking booking)
		{
			var sb = new StringBuilder();

			// Replaces the caller's Relation.Name with SetMaxLenght(40) of it, so the booking
			// passed in is changed as a side effect.
			booking.Relation.Name = booking.Relation.Name.SetMaxLenght(40);

			sb.Append(CreateHeaderLine(booking));

			foreach (var bookingRule in booking.BookingRules)
			{
				sb.Append(CreateSubLine(booking, bookingRule));
			}

			return sb.ToString();
		}

		private string CreateHeaderLine(Booking booking)
		{
			// The invoice line is credit for purchases and debit for any other type; CreateSubLine
			// uses the opposite side.
			var debitCredit = BookingType == BookingType.Purchase ? "credit" : "debit";
			// The period field is PeriodYear/Period, and a null part is left empty. The customer
			// card fills grtboekrek, the relation code fills rel_kpl and btwcode stays empty. No
			// field may contain ';' or CRLF, because CreateFile splits on them.
			var line = $"{booking.JournalCode};EUR;{booking.InvoiceDate:yyyyMMdd};{PeriodYear}/{Period};{booking.InvoiceNumber};;{booking.BookNumber};{booking.CustomerCard};{booking.Relation.Code};;{booking.InvoicePrice.ConvertToDotNumber()};{debitCredit};{booking.Description.SetMaxLenght(40)};\r\n";

			return line;
		}

		private string CreateSubLine(Booking booking, BookingRule bookingRule)
		{
			var debitCredit = BookingType == BookingType.Purchase ? "debit" : "credit";
			// Here the rule's Ledger fills grtboekrek, rel_kpl and prj_activa stay empty, bedrag
			// is the rule's price excluding VAT and the VAT card fills btwcode.
			var line = $"{booking.JournalCode};EUR;{booking.InvoiceDate:yyyyMMdd};{PeriodYear}/{Period};{booking.InvoiceNumber};;{booking.BookNumber};{bookingRule.Ledger};;;{bookingRule.PriceExclusive.ConvertToDotNumber()};{debitCredit};{booking.Description.SetMaxLenght(40)};{bookingRule.Btw.Card}\r\n";

			return line;
		}

		public FileResult CreateFile()
		{
			var result = new FileResult { Valid = true };

			try
			{
				switch (BookingType)
				{
					case BookingType.Sales:
						result.FileName = "Twinfield_Vrk";
						break;
					case BookingType.Purchase:
						result.FileName = "Twinfield_Ik";
						break;
				}

				result.FileExtension = "xlsx";

				var bookings = new List<string[]> {
					Header.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				};

				var bookingList = new List<string>();
				foreach (var item in Bookings)
				{
					// RemoveEmptyEntries drops the empty piece after each trailing CRLF, so every
					// element is exactly one line.
					bookingList.AddRange(item.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
				}

				var convertedBooking = new List<string[]>();
				foreach (var item in bookingList)
				{
					convertedBooking.Add(item.Split(';'));
				}

				XLWorkbook wb = new XLWorkbook();
				var worksheet = wb.Worksheets.Add(result.FileName);
				// Header in row 1 and bookings from row 2, one line per row and one field per
				// column.
				worksheet.Cell(1, 1).Value = bookings;
				worksheet.Cell(2, 1).Value = convertedBooking;

				// Column K holds bedrag; with n data rows the range is K2:K(n+1), e.g. 3 rows give
				// K2:K4.
				var decimalCells = worksheet.Cells($"K2:K{convertedBooking.Count + 1}");
				decimalCells.DataType = XLDataType.Number;

				using (var memoryStream = new MemoryStream())
				{
					wb.SaveAs(memoryStream, FileFormat.Version2016);
					result.Bytes = memoryStream.ToArray();
				}
			}
			catch (Exception e)
			{
				result.Valid = false;
				// The inner exception text comes first; it is empty when there is no inner
				// exception.
				result.Errors.Add($"{e.InnerException}");
				result.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
			}

			return result;
		}

		protected override Task<Result> DoBookingService(Booking booking)
		{
			var result = new Result { Valid = true };

			Bookings.Add(CreateBooking(booking));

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

		/// <summary>
		/// A value holding a comma or a quote is put in quotes, with its own quotes doubled;
		/// any other value is written as it is.
		/// </summary>
		private static string CsvField(string value)
		{
			return value != null && (value.Contains(",") || value.Contains("\"")) ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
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
					csvResult.FileName = "Twinfield-deb";
					break;
				case BookingType.Purchase:
					csvResult.FileName = "Twinfield-cred";
					break;
			}

			#region Klanten

			try
			{
				var customer = string.Empty;
				// Sales rows get one extra empty column here and a different run of trailing
				// columns below, so the fixed values land in different columns for debtors and
				// creditors.
				var soortCrediteur = BookingType == BookingType.Sales ? "," : string.Empty;
				var eLeveranciers = BookingType == BookingType.Sales 
					? ",,,,,,,30,FALSE,,FALSE,,,,,,,,,,,"
					: ",,,,,,,,,,,,,,,,,,,30,FALSE,,,,,,";

				foreach (var relation in relations)
				{
					// A value holding a comma or a quote is quoted, so it stays in its own column.
					customer = "" + CsvField(relation.Code) + ","
								 + CsvField(relation.Name) + ","
								 + soortCrediteur + "TRUE,invoice,,"
								 + CsvField(relation.Street + " " + relation.HouseNumber) + ","
								 + ",";
					customer += CsvField(relation.ZipCode) + ","
								  + CsvField(relation.City) + ","
								  + CsvField(relation.Country) + ",";
					customer += CsvField(relation.Telephone) + ","
								  + CsvField(relation.Fax) + ","
								  + CsvField(relation.VatNumber);
					customer += eLeveranciers + "\r\n";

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
