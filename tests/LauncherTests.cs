/*
 * Runs Client.exe and the library against the HTTP server that StandIns starts, then checks the
 * files and config.json left in the program folder. Every test writes config.json first, because
 * that file is shared across tests and its last contents decide the port, local version and reset
 * flag.
 */
using System;
using System.IO;
using SplService;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        [Fact]
        public void LauncherRunsSettingSavesResetAndStartsEclipse()
        {
            using (StandIns standIns = new StandIns())
            {
                // The reset flag goes in as true; the run is expected to write it back as "False".
                StandIns.WriteConfig("1.0.2", true, standIns.Port);

                // Run only returns once every process holding Client.exe's output pipe has ended,
                // so the files checked below are complete.
                StandIns.Run("mono", "Client.exe");

                // Trim drops the line ending, so the log must hold exactly "10" and the devtools
                // path.
                Assert.Equal("10 " + StandIns.DevTools, File.ReadAllText(Path.Combine(StandIns.DevTools, "setting.log")).Trim());
                Assert.Equal("False", StandIns.ReadConfig().ResetConfig);
                Assert.True(File.Exists(Path.Combine(StandIns.DevTools, "eclipse-oxygen", "eclipse.log")));
            }
        }

        [Fact]
        public void ServiceReadsLatestVersionAndMessagesNewerThanLocal()
        {
            using (StandIns standIns = new StandIns())
            {
                // With local version 1.0.1 and latest 1.0.2, the messages must include 1.0.2's
                // entry and nothing naming 1.0.1.
                StandIns.WriteConfig("1.0.1", false, standIns.Port);
                ISplService isp = Utils.GetSplsersvice();
                Assert.True(isp.ConnectRemotService().IsSuccess);
                Assert.Equal("1.0.2", isp.GetRemotLastVersion().Version);
                string messages = isp.GetAllVersionMessageStartWithLacalVersion();
                Assert.Contains("版本：1.0.2:\r\n新增代码模板，更新开发工具插件", messages);
                Assert.DoesNotContain("1.0.1", messages);

                // With local equal to latest, the result is exactly the 1.0.2 entry, with no other
                // text.
                StandIns.WriteConfig("1.0.2", false, standIns.Port);
                isp = Utils.GetSplsersvice();
                isp.ConnectRemotService();
                Assert.Equal("版本：1.0.2:\r\n新增代码模板，更新开发工具插件", isp.GetAllVersionMessageStartWithLacalVersion());
            }
        }

        [Fact]
        public void ConnectWithoutServerFailsAndOtherProtocolsAreNotImplemented()
        {
            // The port is released again right after it is picked, so the connect is expected to
            // fail and return a non-empty message instead of throwing.
            StandIns.WriteConfig("1.0.2", false, StandIns.FreePort());
            ServiceResult result = Utils.GetSplsersvice().ConnectRemotService();
            Assert.False(result.IsSuccess);
            Assert.False(String.IsNullOrEmpty(result.Message));

            // NetworkProtocol is static and read by GetSplsersvice; the finally block puts Http
            // back so the tests that follow still get a working service.
            ConfigProperties.NetworkProtocol = NetworkProtocol.Ftp;
            try
            {
                Assert.Throws<NotImplementedException>(() => Utils.GetSplsersvice());
            }
            finally
            {
                ConfigProperties.NetworkProtocol = NetworkProtocol.Http;
            }
        }
    }
}
