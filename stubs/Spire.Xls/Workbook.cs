// Stand-in for the commercial Spire.XLS library, which no registry here serves. It holds only
// what Utilities/Extensions.SaveAs calls and hands the work on to ClosedXML.
using System;
using System.IO;
using ClosedXML.Excel;

namespace Spire.Xls
{
    /// <summary>
    /// The file formats a workbook can be saved in.
    /// </summary>
    public enum FileFormat
    {
        Version2016
    }

    /// <summary>
    /// A workbook loaded from a stream and saved to another stream.
    /// </summary>
    public class Workbook
    {
        private XLWorkbook workbook = new XLWorkbook();

        /// <summary>
        /// Loads an xlsx workbook, reading the stream from its current position.
        /// </summary>
        public void LoadFromStream(Stream stream)
        {
            var rest = new MemoryStream();
            stream.CopyTo(rest);
            workbook = new XLWorkbook(rest);
        }

        /// <summary>
        /// Saves the workbook into the stream in the given format.
        /// </summary>
        public void SaveToStream(Stream stream, FileFormat fileFormat)
        {
            if (fileFormat != FileFormat.Version2016)
                throw new NotSupportedException(fileFormat.ToString());
            workbook.SaveAs(stream);
        }
    }
}
