/*
 * Turns null, empty or whitespace-only strings into null; others pass through unchanged,
 * untrimmed.
 */
namespace LauncherAvalonia
{
    static class StringDialogExt
    {
        public static string? NullIfWhiteSpace(this string? s) =>
            string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
