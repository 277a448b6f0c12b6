using System.Runtime.CompilerServices;

// The tests share process-wide state (the settings folder, the registry stand-in, Logger, and
// EmailsTable's once-per-process table set-up), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SylaTra.Tests
{
    /// <summary>
    /// Points the program's settings and database folder at a fresh folder for this test run,
    /// before any test touches it: Util.MyFolder() lies under the application-data folder, which
    /// on Linux follows XDG_CONFIG_HOME. Tests keep apart by using their own account addresses.
    /// </summary>
    internal static class TestEnv
    {
        [ModuleInitializer]
        internal static void MakeFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sylatra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }
    }
}
