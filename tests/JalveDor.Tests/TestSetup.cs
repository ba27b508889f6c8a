/*
 * Shared test setup: the test classes run one at a time, and InTempDirectory gives each test a
 * fresh temp folder as its working directory.
 */
using System;
using System.IO;
using Xunit;

// The node classes keep static state, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalveDor.Tests
{
    /// <summary>
    /// Runs each test of a class in a fresh temp folder as the current directory, and puts the old
    /// one back after it.
    /// </summary>
    public abstract class InTempDirectory : IDisposable
    {
        readonly string m_oldDirectory = Directory.GetCurrentDirectory();
        readonly string m_directory = Path.Combine(Path.GetTempPath(), "jalvedor-" + Guid.NewGuid().ToString("N"));

        protected InTempDirectory()
        {
            Directory.CreateDirectory(m_directory);
            Directory.SetCurrentDirectory(m_directory);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(m_oldDirectory);
            Directory.Delete(m_directory, true);
        }
    }
}
