using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Services.FileService.Exact
{
	internal class ExactFileService : BookingService, IFileService, IRelationService, IHasPeriod
	{
		/// <summary>
		/// Written quoted into every line; a null Period gives an empty quoted value.
		/// </summary>
		protected int? Period;
		protected List<string> Bookings = new List<string>();
		/// <summary>
		/// An empty quoted CSV field, used for every column left blank.
		/// </summary>
		protected string Quotes = "\"\"";
		protected string Separator = ",";

		public ExactFileService(bool bookingService = true)
		{
			Name = SoftwareService.Exact_CSV_FileService;

			// Passing false skips these three Validation calls.
			if (bookingService)
			{
				Validation.EnableCustomerCard();
				Validation.EnableBookNumber();
				Validation.EnableAmountBookingRule();
			}
		}
		
		/// <summary>
		/// Create File format booking for purchases
		/// </summary>
		protected virtual string FileFormatPurchase(Booking booking)
		{
			// Virtual, so a derived class can replace the purchase layout; this default writes the
			// header line followed by the rule lines.
			return CreateCSVPurchaseDefault(booking);
		}
		
		/// <summary>
		/// Create File format booking for purchases
		/// </summary>
		protected string CreateCSVPurchaseDefault(Booking booking)
		{
			var sb = new StringBuilder();

			sb.Append(CreatePurchaseHeaderLine(booking));

			// One line per rule; a booking with no rules yields only the header line.
			foreach (var bookingRule in booking.BookingRules)
			{
				sb.Append(CreatePurchaseBookingLineWithBTW(booking, bookingRule));
			}

			return sb.ToString();
		}

		/// <summary>
		/// Create the header line of Purchases
		/// </summary>
		protected string CreatePurchaseHeaderLine(Booking booking)
		{
			var sb = new StringBuilder();

			// Record type 0 marks the header line, while lines from
			// CreatePurchaseBookingLineWithBTW start with 1.
			string firstColumn = "0" + Separator;
			string secondColumn = string.Format("\"I\"{0}\"{1}\"{2}\"{3}\"{4}", Separator, booking.CustomerCard, Separator, Period, Separator);
			// Quotes inside BookNumber and Description are doubled so each value stays one CSV
			// field, e.g. A"1 is written as "A""1". A null value gives an empty quoted field,
			// because ?. yields null and concatenating null adds nothing.
			string thirdColoumn = Quotes + Separator + "\"" + booking.BookNumber?.Replace("\"", "\"\"") + "\"" + Separator + "\"" + booking.Description?.Replace("\"", "\"\"") + "\"" + Separator;
			// InvoiceDate.Value is formatted as ddMMyy, so the booking must have an invoice date
			// or this line throws.
			string fourthColoumn = string.Format("\"{0:ddMMyy}\"{1}{2}{3}{4}{5}", booking.InvoiceDate.Value, Separator, Quotes, Separator, Quotes, Separator);
			// ToString follows the current culture, so a comma decimal separator is swapped for a
			// dot: 1234,56 becomes 1234.56. The amount is left unquoted, and InvoicePrice must
			// have a value.
			string fifthColoumn = "\"" + booking.Relation.Code + "\"" + Separator + Quotes + Separator + booking.InvoicePrice.Value.ToString().Replace(",", ".") + Separator + Quotes + Separator;
			string sixthColoumn = Quotes + Separator + Separator;
			string seventhColoumn = Quotes + Separator + "0" + Separator + Quotes + Separator;
			string eighthColoumn = Quotes + Separator + Quotes + Separator + Separator;
			string ninthColoumn = Quotes + Separator + Quotes + Separator + Quotes + Separator + "0" + Separator;
			string tenthColoumn = Quotes + Separator + Quotes + Separator + "0" + Separator + Quotes + Separator + Quotes + Separator;
			string eleventhColoumn = Quotes + Separator + Quotes + Separator + "0" + Separator + "0" + Separator + "0" + Separator + "0" + Separator + Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes;

			// The groups are joined in this fixed order and ended with CRLF; moving any group
			// shifts every later column of the line.
			sb.Append(firstColumn + secondColumn + thirdColoumn + fourthColoumn + fifthColoumn + sixthColoumn + seventhColoumn + eighthColoumn + ninthColoumn + tenthColoumn + eleventhColoumn + "\r\n");

			return sb.ToString();
		}

		/// <summary>
		/// Create the File format for the Purchase booking with BTW
		/// Bruto Booking
		/// </summary>
		protected string CreatePurchaseBookingLineWithBTW(Booking booking, BookingRule bookingRule)
		{
			var sb = new StringBuilder();

			string first = "1" + Separator;
			string second = string.Format("\"I\"{0}\"{1}\"{2}\"{3}\"{4}", Separator, booking.CustomerCard, Separator, Period, Separator);
			string third = Quotes + Separator + "\"" + booking.BookNumber?.Replace("\"", "\"\"") + "\"" + Separator + "\"" + booking.Description?.Replace("\"", "\"\"") + "\"" + Separator;
			// Unlike the header, this group carries the rule's Ledger where the header leaves a
			// blank.
			string fourth = string.Format("\"{0:ddMMyy}\"{1}\"{2}\"{3}{4}{5}", booking.InvoiceDate.Value, Separator, bookingRule.Ledger, Separator, Quotes, Separator);
			string fifth = Quotes + Separator + Quotes + Separator + bookingRule.PriceExclusive.Value.ToString().Replace(",", ".") + Separator + Quotes + Separator + Quotes + Separator + Separator;

			// Btw.Card is quoted and Btw.Price is written unquoted with a dot decimal; Btw.Price
			// must have a value here.
			string sixth = Quotes + Separator + "0" + Separator + Quotes + Separator + Quotes + Separator + "\"" + bookingRule.Btw.Card + "\"" + Separator + bookingRule.Btw.Price.Value.ToString().Replace(",", ".") + Separator;
			// Amount is taken from the rule and formatted the same way as the prices.
			string seventh = Quotes + Separator + Quotes + Separator + Quotes + Separator + "0" + Separator + Quotes + Separator + Quotes + Separator + bookingRule.Amount.Value.ToString().Replace(",", ".") + Separator;
			string eighth = Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes + Separator + "0" + Separator + "0" + Separator + "0" + Separator + "0" + Separator;
			string ninth = Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes;

			sb.Append(first + second + third + fourth + fifth + sixth + seventh + eighth + ninth + "\r\n");

			return sb.ToString();
		}

		/// <summary>
		/// Create File format booking for sales
		/// </summary>
		protected virtual string FileFormatSales(Booking booking)
		{
			// Virtual like FileFormatPurchase, so the sales layout can be replaced as well.
			return CreateCSVSalesDefault(booking);
		}

		/// <summary>
		/// Create File format booking for sales
		/// </summary>
		protected string CreateCSVSalesDefault(Booking booking)
		{
			var sb = new StringBuilder();

			sb.Append(CreateSalesHeaderLine(booking));

			foreach (var bookingRule in booking.BookingRules)
			{
				sb.Append(CreateSalesBookingLineWithBTW(booking, bookingRule));
			}
			return sb.ToString();

		}

		/// <summary>
		/// Create the header line of Sales
		/// </summary>
		protected string CreateSalesHeaderLine(Booking booking)
		{
			var sb = new StringBuilder();

			string first = "0" + Separator;
			// V marks a sales line; the remaining opening columns match the purchase header.
			string second = string.Format("\"V\"{0}\"{1}\"{2}\"{3}\"{4}", Separator, booking.CustomerCard, Separator, Period, Separator);
			string third = Quotes + Separator + "\"" + booking.BookNumber?.Replace("\"", "\"\"") + "\"" + Separator + "\"" + booking.Description?.Replace("\"", "\"\"") + "\"" + Separator;
			// Relation.Code closes the fourth group here, whereas the purchase header puts it at
			// the start of the fifth.
			string fourth = string.Format("\"{0:ddMMyy}\"{1}{2}{3}\"{4}\"{5}", booking.InvoiceDate.Value, Separator, Quotes, Separator, booking.Relation.Code, Separator);
			// InvoicePrice is formatted without .Value, so a price with no value gives an empty
			// field rather than an exception. The sales rule line handles PriceExclusive,
			// Btw.Price and Amount the same way.
			string fifth = Quotes + Separator + Quotes + Separator + booking.InvoicePrice.ToString().Replace(",", ".") + Separator + Quotes + Separator + Quotes + Separator + Separator;
			string sixth = Quotes + Separator + "0" + Separator + Quotes + Separator + Quotes + Separator + Quotes + Separator + Separator;
			string seventh = Quotes + Separator + Quotes + Separator + Quotes + Separator + "0" + Separator + Quotes + Separator + Quotes + Separator;
			string eighth = "0" + Separator + Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes + Separator;
			string ninth = "0" + Separator + "0" + Separator + "0" + Separator + "0" + Separator;
			string tenth = Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes;

			sb.Append(first + second + third + fourth + fifth + sixth + seventh + eighth + ninth + tenth + "\r\n");

			return sb.ToString();
		}

		/// <summary>
		/// Create the File format for the Sales booking with BTW
		/// </summary>
		protected string CreateSalesBookingLineWithBTW(Booking booking, BookingRule bookingRule)
		{
			var sb = new StringBuilder();

			string first = "1" + Separator;
			string second = string.Format("\"V\"{0}\"{1}\"{2}\"{3}\"{4}", Separator, booking.CustomerCard, Separator, Period, Separator);
			string third = Quotes + Separator + "\"" + booking.BookNumber?.Replace("\"", "\"\"") + "\"" + Separator + "\"" + booking.Description?.Replace("\"", "\"\"") + "\"" + Separator;
			string fourth = string.Format("\"{0:ddMMyy}\"{1}\"{2}\"{3}{4}{5}", booking.InvoiceDate.Value, Separator, bookingRule.Ledger, Separator, Quotes, Separator);
			string fifth = Quotes + Separator + Quotes + Separator + bookingRule.PriceExclusive.ToString().Replace(",", ".") + Separator + Quotes + Separator + Quotes + Separator + Separator;

			string sixth = Quotes + Separator + "0" + Separator + Quotes + Separator + Quotes + Separator + "\"" + bookingRule.Btw.Card + "\"" + Separator + bookingRule.Btw.Price.ToString().Replace(",", ".") + Separator;
			string seventh = Quotes + Separator + Quotes + Separator + Quotes + Separator + "0" + Separator + Quotes + Separator + Quotes + Separator + bookingRule.Amount.ToString().Replace(",", ".") + Separator;
			string eighth = Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes + Separator + "0" + Separator + "0" + Separator + "0" + Separator + "0" + Separator;
			string ninth = Quotes + Separator + Quotes + Separator + Quotes + Separator + Quotes;

			sb.Append(first + second + third + fourth + fifth + sixth + seventh + eighth + ninth + "\r\n");

			return sb.ToString();
		}

		/// <summary>
		/// Create Exact CSV file on basis of bookings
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
						// Only Sales and Purchase set a name; any other BookingType leaves
						// FileName unset.
						result.FileName = "FMUTAVRK";
						break;
					case BookingType.Purchase:
						result.FileName = "FMUTAINK";
						break;
				}
				result.FileExtension = "csv";

				// Bookings is not cleared, so each call returns every booking added so far;
				// Encoding.UTF8.GetBytes writes no byte order mark.
				result.Bytes = Encoding.UTF8.GetBytes(string.Join(string.Empty, Bookings));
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

			// Stays empty for any BookingType other than Sales or Purchase, so such a booking
			// stores an empty entry and is still reported valid.
			var csvNode = string.Empty;
			switch (BookingType)
			{
				case BookingType.Sales:
					csvNode = FileFormatSales(booking);
					break;

				case BookingType.Purchase:
					csvNode = FileFormatPurchase(booking);
					break;
			}

			// Only the text is kept here; the file itself is built later by CreateFile.
			Bookings.Add(csvNode);

			return Task.FromResult(result);
		}

		public void SetPeriod(int? period)
		{
			// Affects only lines formatted after this call; lines already stored keep the period
			// they were built with.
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
					csvResult.FileName = "Exact-deb";
					break;
				case BookingType.Purchase:
					csvResult.FileName = "Exact-cred";
					break;
			}

			#region Klanten

			// A null relations list throws inside the loop and comes back as an invalid result
			// instead of an exception.
			try
			{
				var customer = string.Empty;

				// Values are wrapped in quotes without doubling inner quotes, Street and
				// HouseNumber share one field joined by a space, and no header is written; an
				// empty list gives an empty byte array.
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
