/*
 * Finds present USB devices that match two hardware ID patterns, asks ReceiverDriverPolicy which
 * ones need a driver change, and runs a helper executable for each planned target to install
 * WinUSB. It then polls WMI until the device reports WinUSB with no error. Just before acting,
 * each target is re-planned against a fresh device read, so a receiver that changed in the
 * meantime is skipped. The results and an overall status are written as JSON under AppPaths.Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using ZaldeFen.Core;

namespace ZaldeFen;
internal static class ReceiverDriverRepair
{
    internal static ReceiverUsbDevice[] ReadDevices()
    {
        using var searcher = new System.Management.ManagementObjectSearcher("SELECT PNPDeviceID,Service,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE Present = TRUE AND (PNPDeviceID LIKE 'USB\\\\VID_0BDA&PID_2832%' OR PNPDeviceID LIKE 'USB\\\\VID_0BDA&PID_2838%')");
        using var items = searcher.Get();
        // A missing ConfigManagerErrorCode becomes -1, so such a device can never pass
        // verification, which requires 0.
        return items.Cast<System.Management.ManagementObject>().Select(static d => new ReceiverUsbDevice($"{d["PNPDeviceID"]}", $"{d["Service"]}", Convert.ToInt32(d["ConfigManagerErrorCode"] ?? -1))).ToArray();
    }
    internal static int Run()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        // Returns 1 before any device is read when the policy rejects the caller's identity, and
        // no report is written.
        if (!ReceiverDriverPolicy.CanRepair(identity.IsSystem, administrator)) return 1;
        var results = new List<object>();
        var status = "checked";
        try
        {
            var driverRoot = AppPaths.DriverDirectory; var wdi = Path.Combine(driverRoot, "wdi-simple.exe");
            foreach (var target in ReceiverDriverPolicy.Plan(ReadDevices()))
            {
                // Pid and Composite match the target against a fresh plan, so a device that
                // disappeared or no longer appears in the plan yields null and is skipped.
                var current = ReceiverDriverPolicy.Plan(ReadDevices()).FirstOrDefault(t => t.Pid == target.Pid && t.Composite == target.Composite);
                if (current is null) continue; if (!current.RepairAllowed)
                {
                    status = "attention-required"; results.Add(new { target.Pid, target.Composite, Result = "skipped-to-protect-working-receiver" }); continue;
                }
                var extractRoot = Path.Combine(driverRoot, "repair-" + target.Pid + (target.Composite ? "-mi00" : "-whole"));
                // Throwing here ends the whole loop through the outer catch, which records only
                // the exception type name and marks attention-required.
                if (Directory.Exists(extractRoot) && File.GetAttributes(extractRoot).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Driver destination is a reparse point.");
                var startInfo = new ProcessStartInfo(wdi) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = driverRoot, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (string argument in ReceiverDriverPolicy.Arguments(target, extractRoot)) startInfo.ArgumentList.Add(argument); startInfo.ArgumentList.Add("--log"); startInfo.ArgumentList.Add("1");
                var output = new Queue<string>();
                // Handlers for stdout and stderr can run on other threads, hence the lock; only
                // the last 40 lines are kept, each cut to 300 characters.
                void capture(object? _, DataReceivedEventArgs e) { if (e.Data is null) return; lock (output) { output.Enqueue(e.Data.Length > 300 ? e.Data[..300] : e.Data); while (output.Count > 40) output.Dequeue(); } }
                string[] snapshot() { lock (output) return output.ToArray(); }
                using var process = Process.Start(startInfo) ?? throw new IOException("Driver helper did not start.");
                process.OutputDataReceived += capture; process.ErrorDataReceived += capture;
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // 120000 ms is two minutes; Kill(true) also ends the helper's child processes
                // before the target is reported as a timeout.
                if (!process.WaitForExit(120000)) { process.Kill(true); process.WaitForExit(); status = "attention-required"; results.Add(new { target.Pid, target.Composite, Replaced = current.ReplacedService, Result = "timeout", Output = snapshot() }); continue; }
                // The parameterless wait after a timed one lets the asynchronous output handlers
                // finish, so snapshot holds the final lines.
                process.WaitForExit(); var verified = false;
                var key = target.Pid + (target.Composite ? ":0" : ":whole");
                // Up to 10 checks 500 ms apart (about five seconds); a nonzero exit code stops
                // polling at once, since the helper already failed.
                for (var attempt = 0; attempt < 10; attempt++)
                {
                    var devices = ReadDevices().Where(d => ReceiverDriverPolicy.HardwareKey(d.Id) == key).ToArray();
                    // An empty match fails, and every matching device must report WinUSB with
                    // error code 0.
                    verified = devices.Length != 0 && devices.All(d => d.ErrorCode == 0 && d.Service.Equals("WinUSB", StringComparison.OrdinalIgnoreCase));
                    if (verified || process.ExitCode != 0) break; Thread.Sleep(500);
                }
                if (!verified || process.ExitCode != 0) status = "attention-required";
                results.Add(new { target.Pid, target.Composite, Replaced = current.ReplacedService, Result = verified ? "verified-winusb" : "driver-not-ready", ExitCode = process.ExitCode, Output = snapshot() });
            }
        }
        catch (Exception exception) { status = "attention-required"; results.Add(new { Error = exception.GetType().Name }); }
        // If creating the directory or writing the report fails, Run returns 1 even when every
        // repair succeeded.
        try { Directory.CreateDirectory(AppPaths.Root); AtomicJsonFile.Write(Path.Combine(AppPaths.Root, "receiver-driver-repair.json"), JsonSerializer.Serialize(new { RunAt = DateTimeOffset.UtcNow, Status = status, IsSystem = identity.IsSystem, IsAdministrator = administrator, Process.GetCurrentProcess().SessionId, Results = results })); }
        catch { return 1; }
        return 0;
    }
}
