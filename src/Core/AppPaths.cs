using System;
using System.IO;

namespace ZaldeFen.Core;
internal static class AppPaths
{
    // The elevated helper and the feeder share this folder for the report.
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZaldeFen");
    internal static string DriverDirectory => Path.Combine(AppContext.BaseDirectory, "driver");
}
