/*
 * Offers save and load of the printer list and the settings as tasks, forwarding each call
 * unchanged to an IStorageService. The constructor always builds a StorageService for it, so
 * callers cannot supply another implementation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services;

public class SharedStorageService
{
    private readonly IStorageService _storageService;

    public SharedStorageService()
    {
        _storageService = new StorageService();
    }

    public Task SavePrintersAsync(IEnumerable<Printer> printers)
        => _storageService.SavePrintersAsync(printers);

    public Task<List<Printer>> LoadPrintersAsync()
        => _storageService.LoadPrintersAsync();

    public Task SaveSettingsAsync(AppSettings settings)
        => _storageService.SaveSettingsAsync(settings);

    public Task<AppSettings> LoadSettingsAsync()
        => _storageService.LoadSettingsAsync();
}
