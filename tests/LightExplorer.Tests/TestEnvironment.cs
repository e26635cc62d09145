using System.Runtime.CompilerServices;

namespace LightExplorer.Tests;

static class TestEnvironment
{
    /// <summary>
    /// Points HOME and the XDG folders at a fresh temporary folder before any test runs, so no
    /// test reads or writes the real user's data.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        string home = Directory.CreateTempSubdirectory("le-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(home, ".cache"));
    }
}
