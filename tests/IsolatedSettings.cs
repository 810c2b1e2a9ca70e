using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivoLio.Tests
{
    /// <summary>
    /// Gives each test a settings folder of its own (Mono reads ApplicationData from
    /// XDG_CONFIG_HOME), never the user's.
    /// </summary>
    public abstract class IsolatedSettings : IDisposable
    {
        protected readonly string m_configHome = Path.Combine(Path.GetTempPath(), "privolio-tests-" + Guid.NewGuid().ToString("N"));

        protected IsolatedSettings()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_configHome);
        }

        public virtual void Dispose()
        {
            try
            {
                Directory.Delete(m_configHome, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
