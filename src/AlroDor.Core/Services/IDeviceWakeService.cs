/*
 * Contract for trying to wake the device at an IP address, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public interface IDeviceWakeService
    {
        Task<DeviceWakeResult> TryWakeAsync(string ipAddress, CancellationToken cancellationToken = default);
    }
}
