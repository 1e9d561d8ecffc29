using System.Runtime.InteropServices;

namespace MInfraIS2Agents.Helper
{
    /// <summary>
    /// A local ethernet device
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LEAEthernetDevice
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string Mac;
        [MarshalAs(UnmanagedType.LPStr)]
        public string Name;
    }

    /// <summary>
    /// Firmware and PIB versions of a plc
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class LEAPlcVersion
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string Firmware;
        [MarshalAs(UnmanagedType.LPStr)]
        public string Pib;
    }

    /// <summary>
    /// Info of a plc
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class LEAPlcInfo
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string Mac;
        [MarshalAs(UnmanagedType.LPStr)]
        public string Product;
    }

    /// <summary>
    /// PHY rates to a peer plc, in Mbit/s
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LEAPlcPhyRate
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string Mac;
        public int TxRate;
        public int RxRate;
    }

    /// <summary>
    /// Outcome of a plc upgrade
    /// </summary>
    public enum UpgradeResult
    {
        Success = 0,
        UnknownError = 1,
    }
}
