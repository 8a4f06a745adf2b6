namespace Aurora.Core;

/// <summary>
/// 按数字逐段比较 Java 版本串（"1.8.0_412"、"17.0.2"、"21-ea"、文件名）；非数字字符只作分隔，
/// 缺的段当 0，数字段都相同时按普通字符串比较兜底。
/// </summary>
public sealed class JavaVersionComparer : IComparer<string>
{
    public static JavaVersionComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        var a = Parts(x);
        var b = Parts(y);
        for (var i = 0; i < Math.Max(a.Count, b.Count); i++)
        {
            var c = (i < a.Count ? a[i] : 0).CompareTo(i < b.Count ? b[i] : 0);
            if (c != 0) return c;
        }
        return string.CompareOrdinal(x, y);
    }

    private static List<long> Parts(string? s)
    {
        var parts = new List<long>();
        long current = 0;
        var inNumber = false;
        foreach (var ch in s ?? "")
        {
            if (char.IsAsciiDigit(ch))
            {
                current = current * 10 + (ch - '0');
                inNumber = true;
            }
            else if (inNumber)
            {
                parts.Add(current);
                current = 0;
                inNumber = false;
            }
        }
        if (inNumber) parts.Add(current);
        return parts;
    }
}
