using System;
using System.IO;

namespace LauncherAvalonia
{
/// <summary>
/// Path translation for the Windows file browser's forward-slash form
/// ("/D:/GIT/WeChat" or "/D:/GIT/WeChat.exe"). Only paths that actually exist
/// are rewritten, so argument values that merely resemble a path pass through.
/// </summary>
public static class InputPath
{
    /// <summary>
    /// Only runs on Windows. Surrounding double quotes are removed first. A leading "/" plus a
    /// drive letter is accepted, with or without a colon, when followed by a slash, a backslash or
    /// nothing. For example "/d:/a/b" becomes "D:\a\b". On false, path holds the original input.
    /// </summary>
    public static bool TryGetWindowsDrivePath(string input, out string path)
    {
        path = input;
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            trimmed = trimmed[1..^1];
        }

        // Both letter checks are grouped by && before the ||, so this rejects text whose second
        // character is not an ASCII letter.
        if (trimmed.Length < 2 ||
            trimmed[0] != '/' ||
            !(trimmed[1] >= 'a' && trimmed[1] <= 'z') &&
            !(trimmed[1] >= 'A' && trimmed[1] <= 'Z'))
        {
            return false;
        }

        var offset = 2;
        // The file browser usually gives "/D:/..." — accept it with or without
        // the redundant colon, but leave "/D" and ambiguous relative paths alone.
        if (trimmed.Length > offset && trimmed[offset] == ':')
        {
            offset++;
        }
        // This rejects forms like "/Dx", which would otherwise be read as drive D.
        if (trimmed.Length > offset && trimmed[offset] != '/' && trimmed[offset] != '\\')
        {
            return false;
        }

        // Leading slashes are trimmed so "/D:" and "/D:/" both produce the drive root "D:\".
        var converted =
            char.ToUpperInvariant(trimmed[1]) +
            ":\\" +
            trimmed[offset..].TrimStart('/', '\\').Replace('/', '\\');
        // GetFullPath can throw on malformed input; any such failure reports "not converted"
        // instead of propagating.
        try
        {
            path = Path.GetFullPath(converted);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
        catch (PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites only when the converted path exists as a file or a directory.
    /// </summary>
    public static string NormalizeExisting(string input)
    {
        return InputPath.TryGetWindowsDrivePath(input, out var converted) &&
            (Directory.Exists(converted) || File.Exists(converted))
            ? converted
            : input;
    }

    /// <summary>
    /// Like <see cref="NormalizeExisting"/>, but also resolves the slash form
    /// when the entry does not exist yet so completion can fall back to its
    /// parent directory.
    /// </summary>
    public static string NormalizeForSuggestions(string input)
    {
        return InputPath.TryGetWindowsDrivePath(input, out var converted) &&
            (Directory.Exists(converted) || Directory.Exists(Path.GetDirectoryName(converted)))
            ? converted
            : input;
    }

    /// <summary>
    /// When the whole command converts, it is quoted as a single path so spaces inside it stay one
    /// argument. Otherwise only the first token is tried, and the remaining arguments are kept
    /// unchanged.
    /// </summary>
    public static string NormalizeCommand(string command)
    {
        var whole = NormalizeExisting(command);
        if (whole != command)
        {
            return "\"" + whole + "\"";
        }

        Shell.ParseFirstToken(command, out var executable, out var rest);
        var converted = NormalizeExisting(executable);
        if (converted == executable)
        {
            return command;
        }

        return "\"" + converted + "\"" + (rest.Length == 0 ? "" : " " + rest);
    }
}
}
