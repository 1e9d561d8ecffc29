using System.Collections.Generic;
using Fendavel.MSystemHlp.OS;
using MInfraIS2Agents.Helper;
using Xunit;

// SoftPlugHelper is static: its tests must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftPlugHelperTests
{
    public class SoftPlugHelperTests
    {
        [Fact]
        public void EveryCallWithoutInitGivesInvalidStateAndNoValue()
        {
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Cleanup(0));
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ForceCleanup());

            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.StringVersion(out string text));
            Assert.Equal(string.Empty, text);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Version(out int number));
            Assert.Equal(-1, number);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.EthernetDevices(out List<LEAEthernetDevice> devices));
            Assert.Empty(devices);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.PlcMac("eth", false, out List<string> macs));
            Assert.Empty(macs);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ReadVersion("eth", "plc", out LEAPlcVersion version));
            Assert.Null(version);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ReadInfo("eth", "plc", out LEAPlcInfo info));
            Assert.Null(info);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ReadPhyRates("eth", "plc", out List<LEAPlcPhyRate> rates));
            Assert.Empty(rates);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Reboot("eth", "plc", out bool rebooted));
            Assert.False(rebooted);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.ResetFactory("eth", "plc", out bool reset));
            Assert.False(reset);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_STATE, SoftPlugHelper.Upgrade("fw", "pib", "eth", "plc", out UpgradeResult upgraded));
            Assert.Equal(UpgradeResult.UnknownError, upgraded);
        }
    }
}
