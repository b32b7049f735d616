using System.Runtime.CompilerServices;

namespace GARRENO.Tests;

/// <summary>
/// Points the per-user folders at a fresh temporary home before any test runs, so that no test
/// reads or writes the real settings.
/// </summary>
internal static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "garreno-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // The folders must exist: GetFolderPath gives "" for a missing one.
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        // The server stand-in that .ci/run starts, unless the run names another.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GARRENO_SERVER")))
            Environment.SetEnvironmentVariable("GARRENO_SERVER", "https://127.0.0.1:18443");
    }
}
