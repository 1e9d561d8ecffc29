/*
 * Tests SoftPlugHelper with xUnit against a network described in a text file, whose absolute path
 * reaches the native library through LEA_NETWORK. LifetimeTests check the usage count: each Init
 * adds a user, Cleanup(0) drops one and tears the library down at zero, ForceCleanup tears it down
 * at any count, and calls made while it is down return ERROR_INVALID_STATE. QueryTests set the
 * library up in their constructor and force it down in Dispose, so each query runs on a freshly
 * initialized library. The helper's state is shared by the whole process, hence the switched-off
 * parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Fendavel.MSystemHlp.OS;
using MInfraIS2Agents.Helper;
using Xunit;

// SoftPlugHelper is static: its tests must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftPlugHelperTests
{
    /// <summary>
    /// Points the native library's stand-in at a network file. Environment.SetEnvironmentVariable
    /// does not reach native getenv on Linux, so libc's setenv is called.
    /// </summary>
    internal static class Network
    {
        /// <summary>
        /// Eth is the first of the two local devices in network.txt; Local, Remote and Garage are
        /// the three PLCs behind it, in that order.
        /// </summary>
        internal const string Eth = "00:1A:2B:3C:4D:01";
        internal const string Local = "00:0B:52:00:00:10";
        internal const string Remote = "00:0B:52:00:00:20";
        internal const string Garage = "00:0B:52:00:00:30";

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        internal static void Use(string file)
        {
            // The path is made absolute from the test output folder, so the file is found whatever
            // the working directory; overwrite 1 replaces the value an earlier test left.
            setenv("LEA_NETWORK", Path.Combine(AppContext.BaseDirectory, file), 1);
        }
    }

    /// <summary>
    /// Setup and teardown, and the rules of the usage count.
    /// </summary>
    public class LifetimeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from network.txt even
        /// after another test switched files.
        /// </summary>
        public LifetimeTests()
        {
            Network.Use("network.txt");
        }

        public void Dispose()
        {
            // Runs after each test; its result is ignored because it is ERROR_INVALID_STATE
            // whenever the test already left the library down.
            SoftPlugHelper.ForceCleanup();
        }

        [Fact]
        public void EveryCallWithoutInitGivesInvalidStateAndNoValue()
        {
            // With no prior Init there is no user to drop, so both Cleanup and ForceCleanup report
            // ERROR_INVALID_STATE rather than succeeding.
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Cleanup(0));
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ForceCleanup());

            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.StringVersion(out string text));
            // A failed query still sets its out value to a defined empty value: an empty string or
            // list, -1, null, false or UnknownError.
            Assert.Equal(string.Empty, text);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Version(out int number));
            Assert.Equal(-1, number);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.EthernetDevices(out List<LEAEthernetDevice> devices));
            Assert.Empty(devices);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.PlcMac(Network.Eth, false, out List<string> macs));
            Assert.Empty(macs);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ReadVersion(Network.Eth, Network.Local, out LEAPlcVersion version));
            Assert.Null(version);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ReadInfo(Network.Eth, Network.Local, out LEAPlcInfo info));
            Assert.Null(info);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ReadPhyRates(Network.Eth, Network.Local, out List<LEAPlcPhyRate> rates));
            Assert.Empty(rates);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper._CleanPath("a/../b", out string path));
            Assert.Equal(string.Empty, path);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Reboot(Network.Eth, Network.Local, out bool rebooted));
            Assert.False(rebooted);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ResetFactory(Network.Eth, Network.Local, out bool reset));
            Assert.False(reset);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Upgrade("fw", "pib", Network.Eth, Network.Local, out UpgradeResult upgraded));
            Assert.Equal(UpgradeResult.UnknownError, upgraded);
        }

        [Fact]
        public void InitAndCleanupAreCountedAndTraced()
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            // The helper traces through Trace.WriteLine, so a listener writing to a StringWriter
            // captures its lines for the asserts after the finally block.
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Init());
                // The second Init also succeeds and raises the count to 2 rather than failing as
                // already set up.
                Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Init());
                Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Cleanup(0));
                // One user is left, so the library is still set up.
                Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.EthernetDevices(out List<LEAEthernetDevice> devices));
                Assert.NotEmpty(devices);
                // The count drops from 1 to 0 here, which tears the library down, so the next
                // query fails.
                Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Cleanup(0));
                Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Version(out _));
                // A Cleanup at zero does not push the count negative; it reports
                // ERROR_INVALID_STATE.
                Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Cleanup(0));
            }
            finally
            {
                // Removed in finally, so a failed assert does not leave the listener attached for
                // later tests.
                Trace.Listeners.Remove(listener);
            }
            // Traced by the second Init with the count at 2; the doubled space is the prefix's
            // trailing space followed by the text after it.
            Assert.Contains("SOFTPLUG_ERR_411 SOFTPLUG_ERR_407  Instances: 2", trace.ToString());
            // Traced by the Cleanup that brought the count to 0.
            Assert.Contains("SOFTPLUG_ERR_411 SOFTPLUG_ERR_409  Instances: 0", trace.ToString());
        }

        [Fact]
        public void ForceCleanupTearsDownWhateverTheCount()
        {
            for (int i = 0; i < 3; i++)
                Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Init());
            // Three Inits give a count of 3, yet one ForceCleanup takes the library down at once.
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.ForceCleanup());
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Version(out _));
            // The count was reset as well, so a later Cleanup finds no user.
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Cleanup(0));
            // A fresh Init after the forced teardown sets the library up again.
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Init());
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Version(out _));
        }

        [Fact]
        public void FailedNativeSetupLeavesTheLibraryDown()
        {
            // The network file does not exist, so native setup fails; Init reports
            // ERROR_DLL_INIT_FAILED and leaves the library down.
            Network.Use("no-such-network.txt");
            Assert.Equal(SystemErrorCodes.ERROR_DLL_INIT_FAILED, SoftPlugHelper.Init());
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Version(out _));
        }
    }

    /// <summary>
    /// The queries, each on the sample network.
    /// </summary>
    public class QueryTests : IDisposable
    {
        public QueryTests()
        {
            Network.Use("network.txt");
            // Init sits in the constructor, so each query test starts with a count of exactly 1,
            // which Dispose's ForceCleanup undoes.
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Init());
        }

        public void Dispose()
        {
            SoftPlugHelper.ForceCleanup();
        }

        [Fact]
        public void StringVersionGivesTheLibraryVersion()
        {
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.StringVersion(out string version));
            Assert.Matches(@"^\d+\.\d+\.\d+$", version);
        }

        [Fact]
        public void VersionGivesTheSameVersionAsOneNumber()
        {
            SoftPlugHelper.StringVersion(out string text);
            // Worked example: 3.1.7 splits to [3, 1, 7] and packs to (3<<16)|(1<<8)|7 = 196608 +
            // 256 + 7 = 196871, i.e. 0x030107, one byte per part.
            int[] parts = text.Split('.').Select(int.Parse).ToArray();
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Version(out int version));
            Assert.Equal((parts[0] << 16) | (parts[1] << 8) | parts[2], version);
        }

        [Fact]
        public void EthernetDevicesListsEachLocalDevice()
        {
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.EthernetDevices(out List<LEAEthernetDevice> devices));
            Assert.Equal(new[] { "00:1A:2B:3C:4D:01 eth0", "00:1A:2B:3C:4D:02 eth1" }, devices.Select(d => d.Mac + " " + d.Name));
        }

        [Fact]
        public void PlcMacListsThePlcsBehindADevice()
        {
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.PlcMac(Network.Eth, false, out List<string> all));
            Assert.Equal(new[] { Network.Local, Network.Remote, Network.Garage }, all);
            // localOnly true narrows the three PLCs behind Eth to the local one.
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.PlcMac(Network.Eth, true, out List<string> local));
            Assert.Equal(new[] { Network.Local }, local);
        }

        [Fact]
        public void ReadVersionGivesFirmwareAndPib()
        {
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.ReadVersion(Network.Eth, Network.Remote, out LEAPlcVersion version));
            Assert.Equal("fw-3.0.4.nvm", version.Firmware);
            Assert.Equal("pib-3.0.4.pib", version.Pib);
        }

        [Fact]
        public void ReadInfoGivesMacAndProduct()
        {
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.ReadInfo(Network.Eth, Network.Remote, out LEAPlcInfo info));
            Assert.Equal(Network.Remote, info.Mac);
            Assert.Equal("Office-1200", info.Product);
        }

        [Fact]
        public void ReadPhyRatesGivesOneRatePerPeer()
        {
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.ReadPhyRates(Network.Eth, Network.Local, out List<LEAPlcPhyRate> rates));
            // There is one entry per peer of Local, in file order, each with its tx and rx rate in
            // Mbit/s.
            Assert.Equal(new[] { Network.Remote + " 412/398", Network.Garage + " 187/201" },
                rates.Select(r => r.Mac + " " + r.TxRate + "/" + r.RxRate));
        }

        [Fact]
        public void CleanPathCleansThePath()
        {
            // The double slash and the . collapse, and old/.. cancels out, which leaves
            // /fw/new/plc.nvm.
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper._CleanPath("/fw//new/./old/../plc.nvm", out string path));
            Assert.Equal("/fw/new/plc.nvm", path);
        }

        [Fact]
        public void RebootIsAccepted()
        {
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Reboot(Network.Eth, Network.Remote, out bool ok));
            Assert.True(ok);
        }

        [Fact]
        public void ResetFactoryIsAccepted()
        {
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.ResetFactory(Network.Eth, Network.Remote, out bool ok));
            Assert.True(ok);
        }

        [Fact]
        public void UpgradeSucceedsOnlyWithBothFiles()
        {
            // A fresh temporary folder keeps the upgrade files apart from other runs; at first
            // only the firmware file is written.
            string folder = Directory.CreateTempSubdirectory().FullName;
            string firmware = Path.Combine(folder, "fw-3.2.0.nvm");
            string pib = Path.Combine(folder, "pib-3.2.0.pib");
            File.WriteAllText(firmware, "firmware");

            // With the pib file missing, the call itself still returns NO_ERROR; the failure shows
            // only in the UnknownError outcome.
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Upgrade(firmware, pib, Network.Eth, Network.Remote, out UpgradeResult missing));
            Assert.Equal(UpgradeResult.UnknownError, missing);

            File.WriteAllText(pib, "pib");
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Upgrade(firmware, pib, Network.Eth, Network.Remote, out UpgradeResult result));
            Assert.Equal(UpgradeResult.Success, result);
            // After a successful upgrade, ReadVersion reports the new files' names, so the upgrade
            // changes what later reads of Remote return.
            SoftPlugHelper.ReadVersion(Network.Eth, Network.Remote, out LEAPlcVersion version);
            Assert.Equal("fw-3.2.0.nvm", version.Firmware);
            Assert.Equal("pib-3.2.0.pib", version.Pib);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UnknownDeviceOrPlcGivesNoErrorAndNoValue()
        {
            // No device or PLC has this address, so each call below finds nothing.
            const string unknown = "00:00:00:00:00:00";
            // An unknown device or PLC is not an error: the status is NO_ERROR and the out value
            // is empty, null or false, unlike the ERROR_INVALID_STATE case in LifetimeTests.
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.PlcMac(unknown, false, out List<string> macs));
            Assert.Empty(macs);
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.ReadVersion(Network.Eth, unknown, out LEAPlcVersion version));
            Assert.Null(version);
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.ReadInfo(unknown, Network.Local, out LEAPlcInfo info));
            Assert.Null(info);
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.ReadPhyRates(Network.Eth, unknown, out List<LEAPlcPhyRate> rates));
            Assert.Empty(rates);
            Assert.Equal(SystemErrorCodes.NO_ERROR, SoftPlugHelper.Reboot(Network.Eth, unknown, out bool rebooted));
            Assert.False(rebooted);
        }
    }
}
