/*
 * Result carrying a generated file's bytes, extension and name.
 */
namespace AccountancyBookingLibrary.Entities
{
    public class FileResult : Result
    {
        public byte[] Bytes { get; set; }
        public string FileExtension { get; set; }
        public string FileName { get; set; }
    }
}
