/*
 * Contract for services that produce a file as a FileResult.
 */
using AccountancyBookingLibrary.Entities;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface IFileService
    {
        FileResult CreateFile();
    }
}
