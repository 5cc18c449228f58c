/*
 * Contract for services that write a list of relations into a file asynchronously.
 */
using AccountancyBookingLibrary.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface IRelationService
    {
        Task<FileResult> CreateRelationFile(List<Relation> relations);
    }
}
