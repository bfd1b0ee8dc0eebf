/*
 * Holds the outcome of a scanner support lookup: a success flag and message, manufacturer and
 * model with their ids, an availability flag, driver id, name and file, hardware id, and whether a
 * UUID is required.
 */
namespace AlroDor.Core.Services
{
    public class ScannerSupportLookupResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public int? ManufacturerId { get; set; }
        public bool IsAvailable { get; set; }
        public int? DriverId { get; set; }
        public string? DriverName { get; set; }
        public string? FileName { get; set; }
        public string? HardwareId { get; set; }
        public bool RequiresUuid { get; set; }
    }
}
