/*
 * Contract for collecting one printer's counter and toner data asynchronously.
 */
using System.Threading.Tasks;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public interface ICounterCollectionService
    {
        Task<PrinterCounterData> CollectCountersAsync(Printer printer);
    }
}
