using System.Runtime.CompilerServices;

namespace Lumen.Tests;

/// <summary>
/// Before any test runs, points Settings.Folder (ApplicationData, which follows XDG_CONFIG_HOME off Windows)
/// and the update downloads (LocalApplicationData, XDG_DATA_HOME) at a fresh temporary folder.
/// </summary>
static class TestFolder
{
    /// <summary>Tests that share process-wide state (environment variables, the files in Settings.Folder) join this collection, so they don't run in parallel.</summary>
    public const string Shared = "Shared process state";

    /// <summary>
    /// One Root per test process; the GUID keeps concurrent runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "lumen-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs before any test can read Settings.Folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that doesn't exist, so make them first.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        // Windows ignores XDG_*: never let the tests rewrite a real user's settings.
        if (!Settings.Folder.StartsWith(Root, StringComparison.Ordinal))
            throw new PlatformNotSupportedException("The tests keep Settings.Folder in a temporary folder through XDG_CONFIG_HOME, which Windows ignores.");
        // Removes everything the run wrote when the process exits; a failed delete is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }
}
