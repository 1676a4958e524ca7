/*
 * Decides which vendor 0BDA USB receivers need WinUSB. HardwareKey reduces a device id to its
 * product id plus an interface number or "whole". Plan groups devices by product id, keeps the
 * devices it would repair, and emits a target wherever any of them lacks WinUSB or has an error
 * code. Arguments turns a target into an argument list, and CanRepair gates on rights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZaldeFen.Core;
internal sealed record ReceiverUsbDevice(string Id, string Service, int ErrorCode);
internal sealed record ReceiverRepairTarget(string Pid, bool Composite, bool RepairAllowed, string ReplacedService);
internal static class ReceiverDriverPolicy
{
    internal static bool CanRepair(bool isSystem, bool administrator) => isSystem || administrator;
    internal static string? HardwareKey(string id)
    {
        // Interface numbers are hex, so MI_0A gives "2838:10"; another vendor, or an id without
        // the trailing backslash, yields null.
        var match = Regex.Match(id, @"^USB\\VID_0BDA&PID_([0-9A-F]{4})(&MI_([0-9A-F]{2}))?\\", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() + ":" + (match.Groups[3].Success ? Convert.ToInt32(match.Groups[3].Value, 16).ToString() : "whole") : null;
    }
    static bool Works(ReceiverUsbDevice device) => device.ErrorCode == 0 && device.Service.Equals("WinUSB", StringComparison.OrdinalIgnoreCase);
    internal static ReceiverRepairTarget[] Plan(IEnumerable<ReceiverUsbDevice> devices)
    {
        var targets = new List<ReceiverRepairTarget>();
        foreach (var pid in devices.Select(d => (Device: d, Key: HardwareKey(d.Id))).Where(k => k.Key is not null).GroupBy(k => k.Key![..4]).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // A composite receiver is repaired on interface 0 only, so its parent (usbccgp) and other interfaces are never touched.
            var composite = pid.Any(k => !k.Key!.EndsWith(":whole"));
            // A composite product with no interface 0 device leaves this set empty, and All on an
            // empty set is true, so that product is skipped.
            var set = pid.Where(k => k.Key == pid.Key + (composite ? ":0" : ":whole")).Select(k => k.Device).ToArray();
            if (set.All(Works)) continue;
            // Installing WinUSB restarts every device with that hardware id, so a working one blocks the repair.
            targets.Add(new(pid.Key, composite, !set.Any(Works), set.First(d => !Works(d)).Service));
        }
        return targets.ToArray();
    }
    internal static string[] Arguments(ReceiverRepairTarget target, string extractRoot) => ["--vid", "0x0BDA", "--pid", "0x" + target.Pid, .. target.Composite ? new[] { "--iid", "0" } : [], "--type", "0", "--dest", extractRoot];
}
