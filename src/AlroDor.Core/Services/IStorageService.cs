/*
 * Contract for saving and loading the printer list and application settings, all asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public interface IStorageService
    {
        Task SavePrintersAsync(IEnumerable<Printer> printers);
        Task<List<Printer>> LoadPrintersAsync();
        Task SaveSettingsAsync(AppSettings settings);
        Task<AppSettings> LoadSettingsAsync();
    }
}
