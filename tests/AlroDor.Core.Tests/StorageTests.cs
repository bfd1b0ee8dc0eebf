/*
 * Exercises StorageService persistence of printers and SharedStorageService settings against the
 * real per-user storage files, so the class joins the Storage collection and never runs in
 * parallel with other tests touching those files. xUnit builds a fresh instance per test, and
 * Dispose clears storage and removes the legacy directory afterwards, so no file carries over
 * between tests. Results are read back through a second StorageService so they come from disk
 * rather than from the instance that wrote them. The cases cover round-trips, falling back to the
 * .bak backup on a bad file, instance-ID lookup by IP and serial, server sync and migration of a
 * legacy registry file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using Xunit;

namespace AlroDor.Core.Tests
{
    [Collection(StorageCollection.Name)]
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// Fixed UTC timestamp used as a known FirstSeenAt; tests compare against it exactly, and
        /// the sync test relies on a freshly stamped FirstSeenAt being later than it.
        /// </summary>
        private static readonly DateTime Seen = new DateTime(2023, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        /// <summary>
        /// The migration test creates this legacy directory, so Dispose deletes it even when that
        /// test fails midway.
        /// </summary>
        private static readonly string LegacyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OJC");
        private readonly StorageService _storage = new StorageService();

        /// <summary>
        /// Builds a printer carrying only the IP, serial and instance ID that the lookups match on.
        /// </summary>
        private static Printer P(string ip, string? serial = null, string? id = null) => new Printer { IpAddress = ip, SerialNumber = serial, InstanceId = id };

        public void Dispose()
        {
            _storage.ClearStorage();
            if (Directory.Exists(LegacyDir))
            {
                Directory.Delete(LegacyDir, true);
            }
        }

        [Fact]
        public async Task SavedPrintersLoadWithLastSeen()
        {
            // Captured before saving so the LastSeenAt the service stamps must fall between this
            // value and the time of the check.
            var before = DateTime.UtcNow;
            await _storage.SavePrintersAsync(new[] { new Printer { IpAddress = "10.0.0.5", SerialNumber = "SN1", InstanceId = "id1", OidMappings = { new OidMappingInfo { Oid = "1.3.6.1" } } } });
            // A separate StorageService reads the file that _storage wrote, so the fields below
            // must survive serialization, including the nested OID mapping.
            var loaded = Assert.Single(await new StorageService().LoadPrintersAsync());
            Assert.Equal(("10.0.0.5", "SN1", "id1", "1.3.6.1"), (loaded.IpAddress, loaded.SerialNumber, loaded.InstanceId, Assert.Single(loaded.OidMappings).Oid));
            Assert.InRange(loaded.LastSeenAt, before, DateTime.UtcNow);
        }

        [Fact]
        public async Task SettingsSaveAndLoad()
        {
            // settings.json sits beside the printers file and is not covered by ClearStorage. Its
            // bytes and its .bak are snapshotted here and restored in finally, or deleted if they
            // did not exist before.
            var path = Path.Combine(Path.GetDirectoryName(_storage.GetStoragePath()), "settings.json");
            var files = new[] { path, path + ".bak" };
            var saved = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
            try
            {
                // Saving two different URLs in turn shows the second save replaces the first
                // rather than the load returning an earlier value.
                foreach (var url in new[] { StandIns.DeadBackend, StandIns.Backend })
                {
                    await new SharedStorageService().SaveSettingsAsync(new AppSettings { ApiBaseUrl = url });
                    Assert.Equal(url, (await new SharedStorageService().LoadSettingsAsync()).ApiBaseUrl);
                }
            }
            finally
            {
                for (var i = 0; i < files.Length; i++)
                {
                    if (saved[i] == null) File.Delete(files[i]); else File.WriteAllBytes(files[i], saved[i]);
                }
            }
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("  ", false)]
        [InlineData("[{ bad", false)]
        [InlineData("[{ bad", true)]
        public async Task BadPrintersFileLoadsEmptyOrBackup(string? content, bool withBackup)
        {
            var path = _storage.GetStoragePath();
            // Starts with no printers file and no backup, so the cases without a backup really
            // have nothing to fall back to.
            _storage.ClearStorage();
            if (withBackup)
            {
                await _storage.SavePrintersAsync(new[] { P("10.0.0.5") });
                await _storage.SavePrintersAsync(new[] { P("10.0.0.6") });
            }

            // A null content leaves the file absent; otherwise whitespace or malformed JSON
            // overwrites it.
            if (content != null) File.WriteAllText(path, content);
            var loaded = await new StorageService().LoadPrintersAsync();
            Assert.Equal(withBackup ? new[] { "10.0.0.5" } : new string[0], loaded.Select(p => p.IpAddress));
            // When a backup exists, the load must also have copied it back over the corrupt main
            // file.
            Assert.True(!withBackup || File.ReadAllText(path) == File.ReadAllText(path + ".bak"));
        }

        [Theory]
        [InlineData("own", "10.0.0.5", "SN1", "own")]
        [InlineData(null, " 10.0.0.5 ", " SN1 ", "cached")]
        [InlineData(null, "10.0.0.6", null, "no-serial")]
        [InlineData(null, "10.0.0.6", "SN1", null)]
        public async Task InstanceIdIsOwnOrCachedByIpAndSerial(string? ownId, string ip, string? serial, string? expected)
        {
            await _storage.SavePrintersAsync(new[]
            {
                new Printer { IpAddress = "10.0.0.5", SerialNumber = "SN1", InstanceId = "cached", IsServerIdentityVerified = true, FirstSeenAt = Seen },
                P("10.0.0.6", "UNKNOWN", "no-serial")
            });
            var printer = P(ip, serial, ownId);
            // GetInstanceId both returns the ID and writes it into the printer.
            Assert.Equal((expected, expected), (_storage.GetInstanceId(printer), printer.InstanceId));
            // Only a hit on the verified cached entry copies IsServerIdentityVerified and
            // FirstSeenAt into the printer.
            Assert.Equal(expected == "cached", printer.IsServerIdentityVerified && printer.FirstSeenAt == Seen);
        }

        [Fact]
        public void SyncTakesServerIdKeepsFirstSeen()
        {
            var printer = new Printer { InstanceId = "local" };
            // A blank server ID leaves the local ID and the unverified flag untouched.
            _storage.SyncWithServer(printer, " ");
            Assert.Equal(("local", false), (printer.InstanceId, printer.IsServerIdentityVerified));
            _storage.SyncWithServer(printer, "server");
            // A real server ID replaces the local one, marks the printer verified and, since
            // FirstSeenAt was unset, stamps the current time.
            Assert.Equal(("server", true, true), (printer.InstanceId, printer.IsServerIdentityVerified, printer.FirstSeenAt > Seen));
            var known = new Printer { FirstSeenAt = Seen };
            _storage.SyncWithServer(known, "server");
            // An existing FirstSeenAt survives a sync.
            Assert.Equal(Seen, known.FirstSeenAt);
            Assert.Throws<ArgumentNullException>(() => _storage.SyncWithServer(null, "server"));
            Assert.Throws<ArgumentNullException>(() => _storage.GetInstanceId(null));
        }

        [Fact]
        public async Task RegistryIdsMigrateToPrintersWithoutId()
        {
            // One printer has no ID and should take one from the registry; the other already has
            // kept.
            await _storage.SavePrintersAsync(new[] { P("10.0.0.5", "SN1"), P("10.0.0.6", "SN2", "kept") });
            // an upgrade: the registry is in OJC before the constructor moves ~/.local/share/OJC to OJMANAGER
            var movedDir = Path.Combine(Path.GetDirectoryName(LegacyDir)!, "OJMANAGER");
            if (Directory.Exists(movedDir))
            {
                Directory.Delete(movedDir, true);
            }
            Directory.CreateDirectory(LegacyDir);
            // Single quotes keep the literal readable and are swapped for double quotes to form
            // valid JSON.
            File.WriteAllText(Path.Combine(LegacyDir, "printer_registry.json"), ("[{'InstanceId':'legacy1','SerialNumber':'SN1','LastIpAddress':'10.0.0.5','FirstSeenAt':'2023-05-06T07:08:09Z'},"
                + "{'InstanceId':'legacy2','SerialNumber':'SN2','LastIpAddress':'10.0.0.6'}]").Replace('\'', '"'));
            await new StorageService().MigrateFromRegistryAsync();
            var movedFile = Path.Combine(movedDir, "printer_registry.json");
            // After migration the legacy directory is gone, and in the moved directory the
            // registry survives only under the .migrated suffix.
            Assert.Equal((false, false, true), (Directory.Exists(LegacyDir), File.Exists(movedFile), File.Exists(movedFile + ".migrated")));
            // Removed so later runs can move the legacy directory again.
            Directory.Delete(movedDir, true);
            var loaded = await new StorageService().LoadPrintersAsync();
            Assert.Equal(new[] { "legacy1", "kept" }, loaded.Select(p => p.InstanceId));
            // The registry's FirstSeenAt carries over to the migrated printer.
            Assert.Equal(Seen, loaded[0].FirstSeenAt);
        }
    }
}
