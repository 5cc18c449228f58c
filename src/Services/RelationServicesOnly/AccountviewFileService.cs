/*
 * Turns a list of relations into a quoted, comma-separated Accountview import file, and refuses
 * every booking sent down the booking path. CreateRelationFile uses the inherited BookingType to
 * choose the debtor or creditor layout. It builds one CRLF-terminated line per relation with
 * CreateDebtorstrings or CreateCreditorstrings. It then joins the lines and returns them as UTF-8
 * bytes in a FileResult with extension csv. Any exception while building marks the result invalid
 * and adds an error message, so nothing is thrown to the caller.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Services.RelationServicesOnly
{
    internal class AccountviewFileService : BookingService, IRelationService
    {
        public AccountviewFileService()
        {
            Name = SoftwareService.Accountview_CSV_FileService;
        }

        /// <summary>
        /// This service writes relation files only, so every booking is refused.
        /// </summary>
        protected override Task<Result> DoBookingService(Booking booking)
        {
            Result result = new Result();
            result.Valid = false;
            result.Errors.Add("Boekingen worden niet ondersteund, alleen relatiebestanden");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Builds creditor lines. Values are placed between double quotes exactly as given. Unused
        /// columns are written as empty quoted or bare fields so that the following values keep
        /// their column positions.
        /// </summary>
        private List<string> CreateCreditorstrings(List<Relation> relations)
        {
            List<string> result = new List<string>();
            string line = string.Empty;

            foreach (Relation relation in relations)
            {
                // Street and HouseNumber share one quoted field, joined by a space: Street "Main"
                // and HouseNumber "5" give "Main 5".
                line = "\"" + relation.Code + "\",\"" + relation.Name + "\",\"" + relation.Street + " " + relation.HouseNumber + "\",\"\",\"" + relation.ZipCode + "\",\"" + relation.City + "\",\"" + relation.Country + "\",\"\",\"\",";
                line += "\"" + relation.Telephone + "\",\"" + relation.Fax + "\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",,\"\"";
                // This tail puts IBAN, BIC and VAT number at different column positions than the
                // debtor tail, so the two layouts cannot be swapped. The trailing CRLF lets the
                // caller join lines without a separator.
                line += ",\"\",\"\",\"\",\"\",\"\",,\"\",\"\",\"" + relation.Iban + "\",\"" + relation.Bic + "\",,,,,,,,,,,\"" + relation.VatNumber + "\",\"\"\r\n";
                result.Add(line);
            }

            return result;
        }

        /// <summary>
        /// Builds debtor lines with the same head as the creditor lines; only the tail holding
        /// IBAN, BIC and VAT number differs.
        /// </summary>
        private List<string> CreateDebtorstrings(List<Relation> relations)
        {
            List<string> result = new List<string>();
            string line = string.Empty;

            foreach (Relation relation in relations)
            {
                line = "\"" + relation.Code + "\",\"" + relation.Name + "\",\"" + relation.Street + " " + relation.HouseNumber + "\",\"\",\"" + relation.ZipCode + "\",\"" + relation.City + "\",\"" + relation.Country + "\",\"\",\"\",";
                line += "\"" + relation.Telephone + "\",\"" + relation.Fax + "\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",,\"\"";
                // Debtor tail: each line again ends with CRLF so string.Concat can join the lines
                // directly.
                line += ",\"\",\"\",\"\",\"\",\"\",\"\",,\"\",\"\",\"\",\"" + relation.Iban + "\",\"" + relation.Bic + "\",,,,,,,,,,\"\",\"" + relation.VatNumber + "\",\"\"\r\n";
                result.Add(line);
            }

            return result;
        }

        public Task<FileResult> CreateRelationFile(List<Relation> relations)
        {
            // Valid starts true and is cleared only by the catch block.
            var result = new FileResult();
            result.Valid = true;
            result.FileExtension = "csv";
            List<string> lines = new List<string>();
            try
            {

                // BookingType is inherited from BookingService: Sales gives the debtor file and
                // Purchase gives the creditor file.
                switch (BookingType)
                {
                    case BookingType.Sales:
                        result.FileName = "Accountview-deb";
                        lines = CreateDebtorstrings(relations);
                        break;
                    case BookingType.Purchase:
                        lines = CreateCreditorstrings(relations);
                        result.FileName = "Accountview-cred";
                        break;
                    // For any other type, lines stays empty, so the result is valid with zero
                    // bytes and no FileName set.
                    default:
                        break;
                }

                // An empty relations list also gives a valid result with zero bytes.
                result.Bytes = Encoding.UTF8.GetBytes(string.Concat(lines));
            }
            catch (Exception)
            {
                // Any failure, such as a null relations list reaching foreach, clears Valid and
                // adds a message; Bytes is then left unset.
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij aanmaken van klantenbestand");
            }

            return Task.FromResult(result);
        }
    }
}
