/*
 * Runs the receiver driver repair and exits with its return code.
 */
namespace ZaldeFen;
internal static class Program
{
    internal static int Main() => ReceiverDriverRepair.Run();
}
