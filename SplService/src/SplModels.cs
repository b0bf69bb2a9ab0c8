/*
 * Plain data types. Config mirrors the keys of config.json for serialization, and SplVersion is
 * one entry of the remote version list. Values move between Config and the static ConfigProperties
 * in Utils.LoadConfig and Utils.SaveConfig.
 */
using System;
using Newtonsoft.Json;


namespace SplService
{

    public class Config
    {
        private  int splPackageSize;
        private String networkProtocol;
        private int timeOut;
        private String ftpUserName;
        private String ftpPwd;
        private String ftpHost;
        private String httpHost;
        private String devToolsName;
        private String resetConfig;
        private String localVersionName;

        /// <summary>
        /// Expected package size in megabytes. The download multiplies it by 1024 * 1024 to size
        /// the progress bar, so 50 gives a maximum of 52,428,800.
        /// </summary>
        public int SplPackageSize
        {
            get { return splPackageSize; }
            set { splPackageSize = value; }
        }

        public string NetworkProtocol
        {
            get { return networkProtocol; }
            set { networkProtocol = value; }
        }

        /// <summary>
        /// Assigned to WebRequest.Timeout, which counts milliseconds.
        /// </summary>
        public int TimeOut
        {
            get { return timeOut; }
            set { timeOut = value; }
        }

        public string FtpUserName
        {
            get { return ftpUserName; }
            set { ftpUserName = value; }
        }

        public string FtpPwd
        {
            get { return ftpPwd; }
            set { ftpPwd = value; }
        }

        public string FtpHost
        {
            get { return ftpHost; }
            set { ftpHost = value; }
        }

        public string HttpHost
        {
            get { return httpHost; }
            set { httpHost = value; }
        }

        public string DevToolsName
        {
            get { return devToolsName; }
            set { devToolsName = value; }
        }

        /// <summary>
        /// Kept as a string in the file. LoadConfig reads it with bool.Parse, so it must be "true"
        /// or "false" in any letter case; SaveConfig writes back "True" or "False".
        /// </summary>
        public string ResetConfig
        {
            get { return resetConfig; }
            set { resetConfig = value; }
        }

        public string LocalVersionName
        {
            get { return localVersionName; }
            set { localVersionName = value; }
        }
    }

    /// <summary>
    /// Version must be a string System.Version can parse, such as "1.2.3", because sorting and
    /// comparisons build a Version from it. IsNew equal to 1 marks the entry taken as latest.
    /// </summary>
    public class SplVersion
    {
        private string version;
        [JsonProperty("version")]
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        private int isnew;
        [JsonProperty("isnew")]
        public int IsNew
        {
            get { return isnew; }
            set { isnew = value; }
        }

        /// <summary>
        /// Compared by exact string equality with the downloaded file's hash, which is uppercase
        /// hex without dashes.
        /// </summary>
        private String sha1;
        [JsonProperty("sha1")]
        public String Sha1
        {
            get { return sha1; }
            set { sha1 = value; }
        }

        private String message;
        [JsonProperty("message")]
        public string Message
        {
            get { return message; }
            set { message = value; }
        }
    }
}
