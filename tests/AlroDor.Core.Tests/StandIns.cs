using Xunit;

namespace AlroDor.Core.Tests
{
    /// <summary>
    /// Addresses of the stand-ins run-tests.sh starts (stubs/snmpd, stubs/DeviceStandIn, stubs/BackendStandIn).
    /// </summary>
    public static class StandIns
    {
        /// <summary>snmpd as an HP LaserJet Pro MFP M428fdw; device stand-in without eSCL (IPP, WS-Discovery).</summary>
        public const string HpPrinter = "127.0.0.21";

        /// <summary>snmpd as a Samsung SL-C3060FR; device stand-in with IPP, eSCL and WS-Discovery.</summary>
        public const string SamsungPrinter = "127.0.0.22";

        /// <summary>snmpd as a Canon iR-ADV C3525 whose model OIDs are missing.</summary>
        public const string CanonPrinter = "127.0.0.23";

        /// <summary>snmpd as an HP LaserJet Enterprise M507 answering SNMP only: model at the .1.1 instance, serial at HP's OID.</summary>
        public const string HpSnmpOnlyPrinter = "127.0.0.24";

        /// <summary>Nothing listens here.</summary>
        public const string Silent = "127.0.0.29";

        public const string Backend = "http://127.0.0.1:5080/";

        /// <summary>A port where nothing listens, for a backend lookup that fails.</summary>
        public const string DeadBackend = "http://127.0.0.1:5099/";
    }

    /// <summary>
    /// Tests that read or write the StorageService files (printers, settings: the backend address) run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class StorageCollection
    {
        public const string Name = "Storage";
    }
}
