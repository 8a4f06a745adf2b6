// The program's Ui class is WPF; E2ETest (compiled in here) only needs its size formatting.
namespace Aurora.App.Services;

internal static class Ui
{
    public static string FormatBytes(double bytes) => $"{bytes:0} B";
}
