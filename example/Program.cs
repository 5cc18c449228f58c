/*
 * Books two sales invoices through the TS Agro file booking service, then saves the import file it
 * builds and a debtor relation file into one folder, printing each path. Run validates and books
 * each invoice in turn and exits with code 1 at the first invalid one, before any file is written.
 * Each service has its booking type set before it books or builds a file. The booking file is
 * created only after every invoice has been booked. Invoice and Customer build the sample data,
 * and Write stores each FileResult as name.extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;

namespace AccountancyBookingLibrary.Example
{
    /// <summary>
    /// Books two sales invoices into one TS Agro import file and writes a debtor file, as a caller
    /// of the library does. Both files go to the folder given as argument (default: current).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Blocks on the async Run and returns its exit code; the first argument is the target
        /// folder, otherwise the current one.
        /// </summary>
        public static int Main(string[] args) => Run(args.Length > 0 ? args[0] : ".").GetAwaiter().GetResult();

        public static async Task<int> Run(string folder)
        {
            IBookingService service = BookingServiceFactory.CreateTsAgroFileService();
            service.SetBookingType(BookingType.Sales);
            foreach (Booking booking in new[] { Invoice("2024001", "1001", 121m), Invoice("2024002", "1002", 60.5m) })
            {
                Result result = await service.DoBookingWithValidation(booking);
                if (!result.Valid)
                {
                    Console.Error.WriteLine(string.Join(Environment.NewLine, result.Errors));
                    return 1;
                }
            }
            // The booking service builds the file itself, so the factory's object must also
            // implement IFileService, or the cast throws InvalidCastException.
            Write(folder, ((IFileService)service).CreateFile());

            // The relation service is cast to IBookingService to set the Sales type, so this
            // object must implement both interfaces.
            IRelationService relationService = RelationServiceFactory.CreateRelationFileService(SoftwareService.TsAgro_CSV_FileService);
            ((IBookingService)relationService).SetBookingType(BookingType.Sales);
            Write(folder, await relationService.CreateRelationFile(new List<Relation> { Customer("1001"), Customer("1002") }));
            return 0;
        }

        private static Booking Invoice(string number, string relationCode, decimal total)
        {
            // The single rule splits the gross total at 21 percent: 121 gives 100 exclusive and 21
            // VAT, and 60.5 gives 50 and 10.5.
            return new Booking
            {
                Relation = Customer(relationCode),
                InvoiceNumber = number,
                BookNumber = number,
                InvoiceDate = new DateTime(2024, 3, 7),
                Description = "Factuur " + number,
                InvoicePrice = total,
                CustomerCard = "1300",
                JournalCode = "VRK",
                BookingRules = new List<BookingRule>
                {
                    new BookingRule { Ledger = "8000", PriceExclusive = total / 1.21m, Amount = 1, Btw = new Btw { Card = "H", Code = "2", Price = total - total / 1.21m } }
                }
            };
        }

        private static Relation Customer(string code)
            => new Relation { Code = code, Name = "Klant " + code, Street = "Dorpsstraat", HouseNumber = "1", ZipCode = "1234 AB", City = "Ede", Country = "NL" };

        private static void Write(string folder, FileResult file)
        {
            // File.WriteAllBytes overwrites an existing file of the same name and throws if the
            // folder does not exist.
            string path = Path.Combine(folder, file.FileName + "." + file.FileExtension);
            File.WriteAllBytes(path, file.Bytes);
            Console.WriteLine(path);
        }
    }
}
