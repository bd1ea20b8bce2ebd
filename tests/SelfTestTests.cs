/*
 * Runs Updater.SelfTest on a folder that does not exist yet, expecting exit code 0 and a
 * system/fixture.bin written under it.
 */
using System;
using System.IO;
using Xunit;

namespace RenbeZa.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestPassesOnAFreshFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), "renbeza-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, Updater.SelfTest(root));
            Assert.True(File.Exists(Path.Combine(root, "system", "fixture.bin")));
        }
    }
}
