/*
 * Persists the printer list and app settings as JSON files in an OJMANAGER folder under common
 * application data. The constructor first moves older app-data folders to their new names, then
 * creates the folder and, on Windows, grants the Users group modify rights. Both kinds of save go
 * through SaveJsonAtomicallyAsync, which keeps the previous file as .bak, and LoadPrintersAsync
 * falls back to that backup when the main file fails to parse. Loading or saving printers
 * refreshes an in-memory list that GetInstanceId searches, so one of them must run first for
 * cached matching to work. MigrateFromRegistryAsync copies identities from an older registry file
 * onto stored printers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public class StorageService : IStorageService
    {
        private static readonly string BaseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "OJMANAGER");
        
        private static readonly string PrinterStoragePath = Path.Combine(BaseDirectory, "printers.json");
        private static readonly string SettingsStoragePath = Path.Combine(BaseDirectory, "settings.json");
        private static readonly string LegacyRegistryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OJC", "printer_registry.json");

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Null until the first load or save, and null again after ClearStorage; GetInstanceId
        /// matches against it only when it is set.
        /// </summary>
        private List<Printer> _cachedPrinters;

        public StorageService()
        {
            // Migration runs before creation so an old folder can still be moved into place; if
            // the target folder already existed, the move would be skipped.
            MigrateAppDataFolders();
            EnsureDirectoryExists();
        }

        private void MigrateAppDataFolders()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                var foldersToMigrate = new[]
                {
                    (old: Path.Combine(localAppData, "OJC"), target: Path.Combine(localAppData, "OJMANAGER")),
                    (old: Path.Combine(commonAppData, "OJC"), target: Path.Combine(commonAppData, "OJMANAGER")),
                    (old: Path.Combine(localAppData, "OJP"), target: Path.Combine(localAppData, "OJSETUP"))
                };

                foreach (var pair in foldersToMigrate)
                {
                    // An existing target wins, and the old folder is left untouched rather than
                    // merged. The catch sits outside the loop, so a failure on one pair skips the
                    // pairs after it.
                    if (!Directory.Exists(pair.old) || Directory.Exists(pair.target))
                    {
                        continue;
                    }

                    var parentDir = Directory.GetParent(pair.target)?.FullName;
                    if (parentDir != null && !Directory.Exists(parentDir))
                    {
                        Directory.CreateDirectory(parentDir);
                    }

                    Directory.Move(pair.old, pair.target);
                }
            }
            catch (Exception)
            {
            }
        }

        private void EnsureDirectoryExists()
        {
            try
            {
                if (!Directory.Exists(BaseDirectory))
                {
                    Directory.CreateDirectory(BaseDirectory);
                }

                // Runs on every construction, not only when the folder was just created. Errors
                // here are swallowed, so a folder that could not be made shows up later as a
                // failed save.
                GrantDirectoryModifyPermission(BaseDirectory);
            }
            catch (Exception)
            {
            }
        }

        private void GrantDirectoryModifyPermission(string path)
        {
            try
            {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // (OI)(CI)M gives modify rights inherited by files and subfolders, /T applies
                    // them to existing contents, and /C keeps going past per-file errors.
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "icacls.exe",
                        Arguments = $"\"{path}\" /grant Users:(OI)(CI)M /T /C",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                    };

                    using (var process = System.Diagnostics.Process.Start(startInfo))
                    {
                        // Waits at most 3000 ms and leaves a process still running after that.
                        // Start may return null, hence the null check.
                        process?.WaitForExit(3000);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task SavePrintersAsync(IEnumerable<Printer> printers)
        {
            try
            {
                // Materialises the sequence once. The list holds the caller's Printer objects, so
                // the timestamps below change them too.
                var printerList = printers.ToList();
                
                // Only entries with an unset LastSeenAt are stamped with the current UTC time.
                foreach (var p in printerList.Where(printer => printer.LastSeenAt == default))
                {
                    p.LastSeenAt = DateTime.UtcNow;
                }

                await SaveJsonAtomicallyAsync(PrinterStoragePath, printerList);
                // The cache is replaced only after the file write succeeds.
                _cachedPrinters = printerList;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown wrapped, with the original kept as the inner exception.
                throw new Exception($"프린터 정보 저장 실패: {ex.Message}", ex);
            }
        }

        public async Task<List<Printer>> LoadPrintersAsync()
        {
            try
            {
                // A missing or blank file yields an empty list, which also becomes the cache.
                if (!File.Exists(PrinterStoragePath))
                {
                    _cachedPrinters = new List<Printer>();
                    return _cachedPrinters;
                }

                var json = await Task.Run(() => File.ReadAllText(PrinterStoragePath));
                
                if (string.IsNullOrWhiteSpace(json))
                {
                    _cachedPrinters = new List<Printer>();
                    return _cachedPrinters;
                }

                var printers = JsonSerializer.Deserialize<List<Printer>>(json, JsonOptions);
                // A file holding the JSON literal null deserialises to null and is treated as
                // empty.
                _cachedPrinters = printers ?? new List<Printer>();
                
                return _cachedPrinters;
            }
            catch (JsonException)
            {
                // Only a parse error reaches here. The previous version saved as .bak is tried,
                // and if it parses it is copied over the main file so the next load reads it
                // directly.
                var backupPath = PrinterStoragePath + ".bak";
                if (File.Exists(backupPath))
                {
                    try
                    {
                        var backupJson = await Task.Run(() => File.ReadAllText(backupPath));
                        var backupPrinters = JsonSerializer.Deserialize<List<Printer>>(backupJson, JsonOptions);
                        
                        if (backupPrinters != null)
                        {
                            File.Copy(backupPath, PrinterStoragePath, true);
                            _cachedPrinters = backupPrinters;
                            return _cachedPrinters;
                        }
                    }
                    catch (Exception) { }
                }

                // Without a usable backup the result is an empty list rather than an error.
                _cachedPrinters = new List<Printer>();
                return _cachedPrinters;
            }
            catch (Exception ex)
            {
                // I/O and other non-parse errors are wrapped and rethrown, and the cache stays as
                // it was.
                throw new Exception($"프린터 정보 로드 실패: {ex.Message}", ex);
            }
        }

        public async Task SaveSettingsAsync(AppSettings settings)
        {
            try
            {
                await SaveJsonAtomicallyAsync(SettingsStoragePath, settings);
            }
            catch (Exception ex)
            {
                throw new Exception($"설정 저장 실패: {ex.Message}", ex);
            }
        }

        public async Task<AppSettings> LoadSettingsAsync()
        {
            // Unlike printers, settings never throw on load and have no backup fallback: a
            // missing, null or unreadable file each give a default AppSettings.
            try
            {
                if (!File.Exists(SettingsStoragePath))
                {
                    return new AppSettings();
                }

                var json = await Task.Run(() => File.ReadAllText(SettingsStoragePath));
                return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            }
            catch (Exception)
            {
                return new AppSettings();
            }
        }

        private async Task SaveJsonAtomicallyAsync<T>(string path, T data)
        {
            // New content is written to .tmp, any old .bak is replaced by the current file, then
            // .tmp is moved into place. The main path is absent only between the two moves, and
            // .bak holds the version from before this save.
            var tempPath = path + ".tmp";
            var backupPath = path + ".bak";

            try
            {
                var json = JsonSerializer.Serialize(data, JsonOptions);
                // Passing true makes the file start with a UTF-8 byte order mark.
                var encoding = new UTF8Encoding(true);
                
                await Task.Run(() => File.WriteAllText(tempPath, json, encoding));

                if (File.Exists(path))
                {
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }
                    File.Move(path, backupPath);
                }

                File.Move(tempPath, path);
            }
            catch
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch { }
                // The temp file is removed on failure, and throw; rethrows the original exception
                // with its stack trace.
                throw;
            }
        }

        public string GetStoragePath()
        {
            // Returns the printers file path, not the folder or the settings path.
            return PrinterStoragePath;
        }

        public void ClearStorage()
        {
            // Removes only the printers file and its backup, so settings remain. The cache is
            // reset to null, and GetInstanceId finds no cached match until the next load or save.
            // If the first delete fails, the rest is skipped and the error is swallowed.
            try
            {
                if (File.Exists(PrinterStoragePath))
                {
                    File.Delete(PrinterStoragePath);
                }
                var backupPath = PrinterStoragePath + ".bak";
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }
                _cachedPrinters = null;
            }
            catch (Exception) { }
        }

        public string GetInstanceId(Printer printer)
        {
            if (printer == null)
            {
                throw new ArgumentNullException(nameof(printer));
            }

            // A printer that already has an id keeps it; only LastSeenAt is refreshed.
            if (!string.IsNullOrWhiteSpace(printer.InstanceId))
            {
                printer.LastSeenAt = DateTime.UtcNow;
                return printer.InstanceId;
            }

            if (_cachedPrinters != null)
            {
                // The printer's values are trimmed and a null serial becomes "UNKNOWN", but cached
                // values are compared as stored, with exact case-sensitive equality. For example,
                // serial " X1 " matches a cached "X1", while a null serial matches only a cached
                // serial of literally "UNKNOWN".
                var serialNumber = printer.SerialNumber?.Trim() ?? "UNKNOWN";
                var ipAddress = printer.IpAddress?.Trim() ?? "";

                var existing = _cachedPrinters.FirstOrDefault(p =>
                    !string.IsNullOrWhiteSpace(p.InstanceId) &&
                    p.IpAddress == ipAddress &&
                    p.SerialNumber == serialNumber);

                if (existing != null)
                {
                    // Copies the id, verification flag and first-seen time from the cached entry,
                    // so the printer carries over its stored identity.
                    printer.InstanceId = existing.InstanceId;
                    printer.IsServerIdentityVerified = existing.IsServerIdentityVerified;
                    printer.FirstSeenAt = existing.FirstSeenAt;
                    printer.LastSeenAt = DateTime.UtcNow;
                    return existing.InstanceId;
                }
            }

            // Null means there is no cache yet, or no cached printer with an id matched.
            return null;
        }

        public void SyncWithServer(Printer printer, string serverInstanceId)
        {
            if (printer == null)
            {
                throw new ArgumentNullException(nameof(printer));
            }

            // A blank server id leaves the printer unchanged.
            if (string.IsNullOrWhiteSpace(serverInstanceId))
            {
                return;
            }

            // Changes only the object in memory; nothing is written until SavePrintersAsync is
            // called.
            printer.InstanceId = serverInstanceId;
            printer.IsServerIdentityVerified = true;
            printer.LastSeenAt = DateTime.UtcNow;

            // FirstSeenAt is kept if already set, so repeated syncs don't move it.
            if (printer.FirstSeenAt == default)
            {
                printer.FirstSeenAt = DateTime.UtcNow;
            }
        }

        public async Task MigrateFromRegistryAsync()
        {
            try
            {
                // the constructor moves a local OJC folder to OJMANAGER: then the registry is read where the move left it
                var registryPath = File.Exists(LegacyRegistryPath) ? LegacyRegistryPath : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OJMANAGER", "printer_registry.json");
                // With no registry file at either location there is nothing to migrate.
                if (!File.Exists(registryPath))
                {
                    return;
                }

                var json = await Task.Run(() => File.ReadAllText(registryPath));
                var registryItems = JsonSerializer.Deserialize<List<LegacyRegistryItem>>(json, JsonOptions);

                // A null or empty list returns before the rename below, so such a file is read
                // again on every call.
                if (registryItems == null || registryItems.Count == 0)
                {
                    return;
                }

                // LoadPrintersAsync also refreshes the cache that GetInstanceId uses.
                var currentPrinters = await LoadPrintersAsync();
                int migratedCount = 0;

                foreach (var regItem in registryItems)
                {
                    // Matching uses exact IP and serial equality without trimming, and only the
                    // first matching printer is considered.
                    var existing = currentPrinters.FirstOrDefault(p =>
                        p.IpAddress == regItem.LastIpAddress &&
                        p.SerialNumber == regItem.SerialNumber);

                    // Only printers without an id receive one, so an existing id is never
                    // overwritten, and when two registry items match the same printer the first
                    // wins. Imported ids are marked unverified until SyncWithServer sets one.
                    if (existing != null && string.IsNullOrWhiteSpace(existing.InstanceId))
                    {
                        existing.InstanceId = regItem.InstanceId;
                        existing.IsServerIdentityVerified = false;
                        existing.FirstSeenAt = regItem.FirstSeenAt;
                        existing.LastSeenAt = regItem.LastSeenAt;
                        migratedCount++;
                    }
                }

                if (migratedCount > 0)
                {
                    await SavePrintersAsync(currentPrinters);
                }

                // The registry file is renamed even when no printer matched, so each file is
                // processed once, and an older .migrated file is replaced. A failure before this
                // point, including a failed save, is swallowed and leaves the file to be read
                // again next time.
                var migratedPath = registryPath + ".migrated";
                if (File.Exists(migratedPath))
                {
                    File.Delete(migratedPath);
                }
                File.Move(registryPath, migratedPath);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shape of one entry in the legacy registry JSON. String properties default to empty, so
        /// an entry without a serial matches only printers whose serial is an empty string.
        /// </summary>
        private class LegacyRegistryItem
        {
            public string InstanceId { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
            public string MacAddress { get; set; } = string.Empty;
            public string LastIpAddress { get; set; } = string.Empty;
            public DateTime FirstSeenAt { get; set; }
            public DateTime LastSeenAt { get; set; }
        }
    }
}
