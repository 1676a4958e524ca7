// Stand-in for the Windows identity where there is no Windows: root counts as the system account and as an administrator.
namespace System.Security.Principal;
internal sealed class WindowsIdentity : IDisposable
{
    internal static WindowsIdentity GetCurrent() => new();
    internal bool IsSystem => Environment.IsPrivilegedProcess;
    public void Dispose() { }
}
internal sealed class WindowsPrincipal(WindowsIdentity identity)
{
    internal bool IsInRole(WindowsBuiltInRole role) => identity.IsSystem;
}
internal enum WindowsBuiltInRole { Administrator = 544 }
