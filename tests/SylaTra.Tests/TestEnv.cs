// The tests share process-wide state (the settings folder, the registry stand-in, Logger, and
// EmailsTable's once-per-process table set-up), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SylaTra.Tests
{
    /// <summary>
    /// Points the program's settings and database folder at a fresh folder for this test run:
    /// Util.MyFolder() lies under the application-data folder, which on Linux follows
    /// XDG_CONFIG_HOME. Tests keep apart by using their own account addresses.
    /// </summary>
    public abstract class TestEnv : IDisposable
    {
        protected static readonly string Folder = MakeFolder();

        // Explicit, so Folder is made before the first test rather than when a test first reads it.
        static TestEnv() { }

        private static string MakeFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sylatra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            return folder;
        }

        public virtual void Dispose()
        {
        }
    }
}
