/*
 * Adds newer .NET members to the older framework build as C# extension members: a string Replace
 * that takes a StringComparison, a millisecond tick count, division of a TimeSpan by a double, and
 * a QueryInterface that takes its Guid as an in parameter. It also supplies the WinForms startup
 * call.
 */
using System.Diagnostics;
using System.Text;

namespace AlveVex.Desktop;

// Compiled for net48 only (see AlveVex.csproj): the few newer members that Polyfill does not supply.

/// <summary>What the WinForms SDK generates on .NET 8 for Program.Main.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48
{
    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var sb = new StringBuilder();
            int at = 0, hit;
            // Each match appends the text before it and then the replacement, and the search
            // resumes after the old value. For example, "a-b" with "-" to "+" appends "a" and "+",
            // and then the tail "b".
            while ((hit = text.IndexOf(oldValue, at, comparison)) >= 0)
            {
                sb.Append(text, at, hit - at).Append(newValue);
                at = hit + oldValue.Length;
            }
            return sb.Append(text, at, text.Length - at).ToString();
        }
    }

    extension(Environment)
    {
        // Multiplies before dividing so the fraction of a millisecond isn't lost early. For
        // example, a frequency of 10000000 and a timestamp of 25000000 give 2500.
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(TimeSpan)
    {
        // The cast truncates to whole ticks, so 10 ticks divided by 3 gives 3 ticks.
        public static TimeSpan operator /(TimeSpan time, double divisor) => TimeSpan.FromTicks((long)(time.Ticks / divisor));
    }

    extension(System.Runtime.InteropServices.Marshal)
    {
        public static int QueryInterface(IntPtr unknown, in Guid iid, out IntPtr found)
        {
            // The framework overload takes the Guid by ref, so the in argument is first copied
            // into a local.
            var id = iid;
            return System.Runtime.InteropServices.Marshal.QueryInterface(unknown, ref id, out found);
        }
    }
}
