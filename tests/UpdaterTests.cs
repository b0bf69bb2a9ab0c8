/*
 * Checks that a package is downloaded and installed. In one test Client.exe starts from no local
 * version; in the other the service is driven directly, extraction fails twice and the older
 * plugin and local version must stay in place.
 */
using System;
using System.IO;
using System.Windows.Forms;
using SplService;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void FirstStartDownloadsAndInstallsLatestPackage()
        {
            using (StandIns standIns = new StandIns())
            {
                // A null local version marks a first start, so the latest package is installed.
                StandIns.WriteConfig(null, false, standIns.Port);

                // Ends when the updater that Client.exe started has ended too: it prints to the same pipe.
                string output = StandIns.Run("mono", "Client.exe");

                // Program.cs prints the installed version name last when setup succeeds.
                Assert.EndsWith("1.0.2", output.Trim());
                // After install, the new plugin folder exists, the 1.0.0 plugin and the OSGi cache
                // are removed, the config records 1.0.2 and the wam download folder holds no
                // files.
                Assert.True(Directory.Exists(Path.Combine(StandIns.Dropins, "sytazo.wam_1.0.2", "META-INF")));
                Assert.False(Directory.Exists(Path.Combine(StandIns.Dropins, "sytazo.wam_1.0.0")));
                Assert.False(Directory.Exists(Path.Combine(StandIns.DevTools, "eclipse-oxygen", "configuration", "org.eclipse.osgi")));
                Assert.Equal("1.0.2", StandIns.ReadConfig().LocalVersionName);
                Assert.Empty(Directory.GetFiles(Path.Combine(StandIns.Dir, "wam")));
            }
        }

        [Fact]
        public void FailedExtractRestoresOlderPluginAndKeepsLocalVersion()
        {
            using (StandIns standIns = new StandIns())
            {
                // 7zG.exe is not on this process's PATH, so the extract cannot start.
                StandIns.WriteConfig("1.0.1", false, standIns.Port);
                ISplService isp = Utils.GetSplsersvice();
                isp.ConnectRemotService();
                // The download itself succeeds; only the extract step fails.
                Assert.True(isp.DownloadPackage(new ProgressBar(), new Label(), "1.0.2"));

                ServiceResult result = isp.SetupSplPackage("1.0.2");

                Assert.False(result.IsSuccess);
                // The exact message is compared, so changing its text breaks this test.
                Assert.Equal("解压更新包失败，请重新进行更新操作", result.Message);
                Assert.True(Directory.Exists(Path.Combine(StandIns.Dropins, "sytazo.wam_1.0.0")));
                // The recorded version is unchanged after the failed setup.
                Assert.Equal("1.0.1", StandIns.ReadConfig().LocalVersionName);

                // 7zG.exe on PATH fails on a damaged package; the package is larger than the 0 MB set.
                string path = Environment.GetEnvironmentVariable("PATH");
                // PATH is process-wide; the finally block restores it for the tests that follow.
                Environment.SetEnvironmentVariable("PATH", StandIns.Stubs + ":" + path);
                ConfigProperties.SplPackageSize = 0;
                try
                {
                    Assert.True(isp.DownloadPackage(new ProgressBar(), new Label(), "1.0.2"));
                    // Overwriting the downloaded zip with plain text makes the extract fail.
                    File.WriteAllText(Path.Combine(StandIns.Dir, "wam", "sytazo.wam-1.0.2.zip"), "damaged");

                    Assert.False(isp.SetupSplPackage("1.0.2").IsSuccess);
                    Assert.True(Directory.Exists(Path.Combine(StandIns.Dropins, "sytazo.wam_1.0.0")));
                    Assert.Equal("1.0.1", StandIns.ReadConfig().LocalVersionName);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }
    }
}
