/*
 * Checks the repair end to end and the planning rules directly. Repair writes device lines to a
 * temp file and points PNP_DEVICES at it so the device query reads them. It then runs the repair,
 * expecting exit code 0, and parses the JSON report from the shared data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using ZaldeFen.Core;

namespace ZaldeFen.Tests;
public class ReceiverDriverRepairTests
{
    readonly string devices = Path.GetTempFileName();
    JsonElement Repair(string lines)
    {
        File.WriteAllText(devices, lines);
        Environment.SetEnvironmentVariable("PNP_DEVICES", devices);
        Assert.Equal(0, ReceiverDriverRepair.Run());
        return JsonDocument.Parse(File.ReadAllText(Path.Combine(AppPaths.Root, "receiver-driver-repair.json"))).RootElement;
    }
    [Fact]
    public void InstallsWinUsbOnEachReceiver()
    {
        // Product 2838 is composite, so only its MI_00 device is a target and the usbccgp parent
        // is left alone; 2832 has no driver and error 28, giving the second result.
        var report = Repair("USB\\VID_0BDA&PID_2838\\1|usbccgp|0\nUSB\\VID_0BDA&PID_2838&MI_00\\2|RTL2832UUSB|0\nUSB\\VID_0BDA&PID_2838&MI_01\\3|RTL2832UUSB|0\nUSB\\VID_0BDA&PID_2832\\4||28\n");
        Assert.Equal("checked", report.GetProperty("Status").GetString());
        Assert.Equal(["verified-winusb", "verified-winusb"], report.GetProperty("Results").EnumerateArray().Select(r => r.GetProperty("Result").GetString()));
        Assert.Contains("PID_2838\\1|usbccgp|0\n", File.ReadAllText(devices));
    }
    [Fact]
    public void LinkedExtractFolderStopsTheRun()
    {
        var link = Path.Combine(AppPaths.DriverDirectory, "repair-2838-whole");
        // A symbolic link named repair-2838-whole in the driver directory must make the run report
        // an IOException and need attention, while it still exits with 0.
        Directory.CreateSymbolicLink(link, Path.GetTempPath());
        try
        {
            var report = Repair("USB\\VID_0BDA&PID_2838\\1||\n");
            Assert.Equal("attention-required", report.GetProperty("Status").GetString());
            Assert.Equal("IOException", report.GetProperty("Results")[0].GetProperty("Error").GetString());
        }
        finally { Directory.Delete(link); }
    }
}
public class ReceiverDriverPolicyTests
{
    [Fact]
    public void PlanLeavesWorkingReceiversAlone()
    {
        Assert.Empty(ReceiverDriverPolicy.Plan([new(@"USB\VID_0BDA&PID_2832\1", "WinUSB", 0)]));
        // A working MI_00 device blocks the repair, though its broken MI_00 sibling still makes a
        // target; the MI_01 device is ignored.
        var target = Assert.Single(ReceiverDriverPolicy.Plan([new(@"USB\VID_0BDA&PID_2838&MI_00\1", "winusb", 0), new(@"USB\VID_0BDA&PID_2838&MI_00\2", "RTL2832UUSB", 0), new(@"USB\VID_0BDA&PID_2838&MI_01\3", "", -1)]));
        Assert.Equal(new ReceiverRepairTarget("2838", true, false, "RTL2832UUSB"), target);
    }
    [Fact]
    public void KeysAndRightsFollowTheRules()
    {
        Assert.Equal("2838:0", ReceiverDriverPolicy.HardwareKey(@"usb\vid_0bda&pid_2838&mi_00\6&1"));
        Assert.Equal("2832:whole", ReceiverDriverPolicy.HardwareKey(@"USB\VID_0BDA&PID_2832\1"));
        Assert.Null(ReceiverDriverPolicy.HardwareKey(@"USB\VID_046D&PID_C077\1"));
        Assert.False(ReceiverDriverPolicy.CanRepair(false, false));
    }
}
