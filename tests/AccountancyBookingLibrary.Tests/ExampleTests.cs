/*
 * Runs the example program into a fresh temporary folder and checks that it returns 0. It then
 * reads back the booking file and the debtor file it wrote, checking the line counts and the
 * leading fields.
 */
using System;
using System.IO;
using System.Text;
using AccountancyBookingLibrary.Example;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    public class ExampleTests
    {
        [Fact]
        public async System.Threading.Tasks.Task Example_writes_the_booking_file_and_the_debtor_file()
        {
            // A new Guid folder per run keeps files from an earlier run from satisfying the
            // asserts.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            Assert.Equal(0, await Program.Run(folder));

            string[] bookings = File.ReadAllLines(Path.Combine(folder, "FMUTAVRK.csv"), Encoding.UTF8);
            Assert.Equal(4, bookings.Length);
            Assert.StartsWith("0,\"V\",\"1300\",", bookings[0]);
            // The third line carries relation 1002, so the booking file holds more than one
            // booking.
            Assert.Contains(",\"1002\",", bookings[2]);
            string[] debtors = File.ReadAllLines(Path.Combine(folder, "TsAgro-deb.csv"), Encoding.UTF8);
            Assert.Equal(2, debtors.Length);
            Assert.StartsWith("\"1001\",\"Klant 1001\",\"Dorpsstraat 1\"", debtors[0]);
        }
    }
}
