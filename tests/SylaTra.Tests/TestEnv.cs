using System.Runtime.CompilerServices;

// The tests share process-wide state (the settings folder, the registry stand-in, Logger), so
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SylaTra.Tests
{
    /// <summary>
    /// Gives each test class its own settings and database folder: Util.MyFolder() lies under
    /// the application-data folder, which on Linux follows XDG_CONFIG_HOME.
    /// </summary>
    public abstract class TestEnv : IDisposable
    {
        protected readonly string Folder;

        protected TestEnv()
        {
            Folder = Path.Combine(Path.GetTempPath(), "sylatra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Reggy.SaveEmails(string.Empty);
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
