/*
 * Optional capability: a service that can end its session asynchronously.
 */
using AccountancyBookingLibrary.Entities;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface ILogOut
    {
        Task<Result> Logout();
    }
}
