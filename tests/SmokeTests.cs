using System;
using System.IO;
using Xunit;

namespace SyviDor.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Home()
        {
            Assert.Equal("/tmp/syvidor-tests/home", Environment.GetEnvironmentVariable("HOME"));
            Assert.Equal("/tmp/syvidor-tests/home/.config/SyviDor", ConfigStore.SettingsDirectory);
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\X").SetValue("a", "b");
            Assert.True(Directory.Exists("/tmp/syvidor-tests/home/.mono"));
            Assert.NotNull(NativeMethods.GetCandidateWindows());
        }
    }
}
