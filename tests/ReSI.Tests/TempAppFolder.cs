using System;
using System.IO;

namespace ReSI.Tests
{
    /// <summary>
    /// Points MainWindowViewModel.ReSIFolder() at a fresh folder for each test: it lies under the
    /// ApplicationData folder, which Mono takes from XDG_CONFIG_HOME.
    /// </summary>
    public abstract class TempAppFolder : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "resi-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        protected TempAppFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            Directory.Delete(Root, true);
        }
    }
}
