/*
 * Checks that CheckEnvironment reads the Release value under the .NET Framework v4 Full registry
 * key: 394802 passes and reports the Version string, while the lower 394254 gives the install
 * message. MONO_REGISTRY_PATH points at a new temporary directory, so the machine's own keys stay
 * untouched.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace EHTTP.Tests
{
    public class EnvironmentTests
    {
        [Fact]
        public void CheckEnvironmentAsksForRelease394802()
        {
            // Mono 在首次访问注册表时读取 MONO_REGISTRY_PATH：用新的临时目录，不碰本机的注册表
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "ehttp-reg-" + Guid.NewGuid().ToString("N")));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                key.SetValue("Version", "4.6.2.1");
                key.SetValue("Release", 394802);
                Assert.Equal("环境监测通过，当前版本为：4.6.2.1", EClass.CheckEnvironment());

                key.SetValue("Release", 394254);
                Assert.StartsWith("需要安装.NET Framework 4.6.2或更高版本 (当前版本: ", EClass.CheckEnvironment());
            }
        }
    }
}
