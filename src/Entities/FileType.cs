/*
 * Internal enum naming two file formats, Excel and csv.
 */
namespace AccountancyBookingLibrary.Entities
{
    enum FileType
    {
        Excel,
        csv
    }
}
