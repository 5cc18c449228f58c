/*
 * Optional capability: fetches open invoices inside a result with validity and errors.
 */
using AccountancyBookingLibrary.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface IHasOpenInvoices
    {
        Task<CalvadorResult<List<Invoice>>> GetOpenInvoices();
    }
}
