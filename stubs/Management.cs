// Stand-in for WMI where there is no Windows: the present devices are the lines PNPDeviceID|Service|ConfigManagerErrorCode
// of the file that PNP_DEVICES names.
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management;
internal sealed class ManagementObjectSearcher(string query) : IDisposable
{
    internal ManagementObjectCollection Get()
    {
        var prefixes = Regex.Matches(query, "LIKE '([^']*)%'").Select(m => m.Groups[1].Value.Replace(@"\\", @"\")).ToArray();
        var path = Environment.GetEnvironmentVariable("PNP_DEVICES");
        var lines = path is not null && File.Exists(path) ? File.ReadAllLines(path) : [];
        // An empty Service or code is null, as WMI gives it for a device without a driver.
        return new(lines.Select(l => l.Split('|')).Where(f => prefixes.Any(p => f[0].StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .Select(f => new ManagementObject(new() { ["PNPDeviceID"] = f[0], ["Service"] = f[1] == "" ? null : f[1], ["ConfigManagerErrorCode"] = f[2] == "" ? null : uint.Parse(f[2]) })).ToArray());
    }
    public void Dispose() { }
}
internal sealed class ManagementObjectCollection(ManagementObject[] items) : IEnumerable, IDisposable
{
    public IEnumerator GetEnumerator() => items.GetEnumerator();
    public void Dispose() { }
}
internal sealed class ManagementObject(Collections.Generic.Dictionary<string, object?> properties)
{
    internal object? this[string name] => properties[name];
}
