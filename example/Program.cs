// Lists what the native library sees: its version, the local ethernet devices, the PLCs behind each
// and, for each PLC, its info, version and PHY rates.
using System;
using System.Collections.Generic;
using Fendavel.MSystemHlp.OS;
using MInfraIS2Agents.Helper;

// Prints the failing call with its code and turns the code into a bool, so each step below can be
// guarded with if or chained with &&.
static bool Ok(string call, SystemErrorCodes code)
{
    if (SystemErrorCodes.NO_ERROR != code)
        Console.WriteLine($"{call} failed: {code}");
    return SystemErrorCodes.NO_ERROR == code;
}

// If Init failed there is no user to drop, so the program exits with 1 without calling Cleanup.
if (!Ok("Init", SoftPlugHelper.Init()))
    return 1;
// && short-circuits, so Version runs only after StringVersion succeeded; X6 pads to six hex
// digits, e.g. version 1.2.3 packs to (1<<16)|(2<<8)|3 = 0x010203.
if (Ok("StringVersion", SoftPlugHelper.StringVersion(out string text)) && Ok("Version", SoftPlugHelper.Version(out int number)))
    Console.WriteLine($"library version {text} (0x{number:X6})");
if (Ok("EthernetDevices", SoftPlugHelper.EthernetDevices(out List<LEAEthernetDevice> devices)))
{
    foreach (LEAEthernetDevice device in devices)
    {
        Console.WriteLine($"device {device.Mac} {device.Name}");
        // false asks for every PLC behind the device, not just the local one; on failure this
        // device's PLCs are skipped.
        if (!Ok("PlcMac", SoftPlugHelper.PlcMac(device.Mac, false, out List<string> plcMacs)))
            continue;
        foreach (string plcMac in plcMacs)
        {
            Console.WriteLine($"  plc {plcMac}");
            // NO_ERROR can still come with a null info, as for an unknown PLC, hence the second
            // check.
            if (Ok("ReadInfo", SoftPlugHelper.ReadInfo(device.Mac, plcMac, out LEAPlcInfo info)) && null != info)
                Console.WriteLine($"    info: {info.Mac} {info.Product}");
            if (Ok("ReadVersion", SoftPlugHelper.ReadVersion(device.Mac, plcMac, out LEAPlcVersion version)) && null != version)
                Console.WriteLine($"    version: firmware {version.Firmware}, pib {version.Pib}");
            if (Ok("ReadPhyRates", SoftPlugHelper.ReadPhyRates(device.Mac, plcMac, out List<LEAPlcPhyRate> rates)))
                foreach (LEAPlcPhyRate rate in rates)
                    Console.WriteLine($"    rate to {rate.Mac}: tx {rate.TxRate} Mbit/s, rx {rate.RxRate} Mbit/s");
        }
    }
}
// Cleanup(0) drops the one user Init added, and its result decides the exit code.
return Ok("Cleanup", SoftPlugHelper.Cleanup(0)) ? 0 : 1;
