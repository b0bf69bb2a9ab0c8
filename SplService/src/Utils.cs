/*
 * Helpers that pick the service implementation, download text, persist configuration and hash
 * files. LoadConfig reads config.json beside the executable into the static ConfigProperties.
 * RetConfigSuccess and UpdateLocalVersion each change one value and call SaveConfig. SaveConfig
 * rewrites the whole file from ConfigProperties and mirrors the protocol into the application
 * settings.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace SplService
{
    public class Utils
    {
        private static string configFileName = AbstractSplService.processDirName + @"\config.json";

        public static ISplService GetSplsersvice()
        {
            // Reads the protocol from the application settings, so before any config is loaded it
            // sees the last saved value or the default "http". The match is case-sensitive, and
            // any other value throws NotImplementedException.
            if (ConfigProperties.NetworkProtocol.Equals(NetworkProtocol.Http))
            {
                return new SplHttpService();
            }
            throw new NotImplementedException("未定义的网络协议");
        }

        public static String DownloadJsonString(string url)
        {
            // Downloads the body as a string using WebClient's default encoding. The client is
            // disposed both on return and on error.
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json;charset=UTF-8";
                return client.DownloadString(url);
            }
        }

        internal static void RetConfigSuccess()
        {
            ConfigProperties.ResetConfig = false;
            SaveConfig();
        }

        internal static void UpdateLocalVersion(String rlocalVersion)
        {
            ConfigProperties.LocalVersionName = rlocalVersion;
            SaveConfig();
        }

        internal static void LoadConfig()
        {
            // Throws if config.json is missing or cannot be parsed. bool.Parse further below
            // throws FormatException unless ResetConfig is "true" or "false" in any letter case.
            Config config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(configFileName));
            ConfigProperties.DevToolsName = config.DevToolsName;
            ConfigProperties.FtpHost = config.FtpHost;
            ConfigProperties.FtpPwd = config.FtpPwd;
            ConfigProperties.FtpUserName = config.FtpUserName;
            ConfigProperties.HttpHost = config.HttpHost;
            ConfigProperties.LocalVersionName = config.LocalVersionName;
            ConfigProperties.NetworkProtocol = config.NetworkProtocol;
            ConfigProperties.SplPackageSize = config.SplPackageSize;
            ConfigProperties.TimeOut = config.TimeOut;
            ConfigProperties.ResetConfig = bool.Parse(config.ResetConfig);
            Properties.Settings.Default.NetworkProtocol = config.NetworkProtocol;
        }

        internal static void SaveConfig()
        {
            // Writes every Config field from the current ConfigProperties. JSON keys that Config
            // does not map are not written back.
            Config config = new Config()
            {
                DevToolsName = ConfigProperties.DevToolsName,
                FtpHost = ConfigProperties.FtpHost,
                FtpPwd = ConfigProperties.FtpPwd,
                FtpUserName = ConfigProperties.FtpUserName,
                HttpHost = ConfigProperties.HttpHost,
                LocalVersionName = ConfigProperties.LocalVersionName,
                NetworkProtocol = ConfigProperties.NetworkProtocol,
                SplPackageSize = ConfigProperties.SplPackageSize,
                TimeOut = ConfigProperties.TimeOut,
                ResetConfig = ConfigProperties.ResetConfig.ToString()
            };
            File.WriteAllText(configFileName, JsonConvert.SerializeObject(config));
            Properties.Settings.Default.NetworkProtocol = config.NetworkProtocol;
            Properties.Settings.Default.Save();
        }

        internal static String CalculateSHA1(String filename)
        {
            using (SHA1 sha1 = SHA1.Create())
            using (FileStream fs = File.OpenRead(filename))
            {
                // Returns 40 uppercase hex characters without dashes, the form DownloadPackage
                // compares against SplVersion.Sha1.
                return BitConverter.ToString(sha1.ComputeHash(fs)).Replace("-", "").ToUpperInvariant();
            }
        }

        internal static string CalculateSHA1(FileStream fileStream)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                // Hashes from the stream's current position to its end and leaves the stream open.
                return BitConverter.ToString(sha1.ComputeHash(fileStream)).Replace("-", "").ToUpperInvariant();
            }
        }
    }
}
