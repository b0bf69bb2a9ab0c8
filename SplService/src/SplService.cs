/*
 * Installs downloaded update packages into a local tools folder and launches the tools or an
 * updater. AbstractSplService holds the shared flow. Its constructor runs Init, which loads
 * config.json into ConfigProperties and derives every working path from DevToolsName. A subclass
 * supplies the version list and the download address, and the protected DownloadPackage streams
 * the zip into the wam folder and checks its SHA-1. SetupSplPackage then moves the "sytazo"
 * directories out of dropins, extracts the zip there with 7zG.exe, and either restores them on
 * failure or discards them and records the new local version.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Net;
using Newtonsoft.Json;

namespace SplService
{
    internal class ZipUtils
    {
        /// <summary>
        /// Creates the destination if needed, then runs 7zG.exe with "x" and "-o" to extract into
        /// it, blocking until the process exits. A nonzero exit code, or a failure to start the
        /// process, surfaces as a plain Exception carrying only the message. SetupSplPackage relies
        /// on that exception to roll back.
        /// </summary>
        internal static void ExtractFile(String source, String destination)
        {
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }
            try
            {
                Process process = Process.Start(new ProcessStartInfo()
                {
                    WindowStyle = ProcessWindowStyle.Normal,
                    FileName = "7zG.exe",
                    Arguments = "x \"" + source + "\" -o\"" + destination + "\""
                });
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception("解压失败，退出码：" + process.ExitCode);
                }
            }
            catch(Exception e)
            {
                throw new Exception(e.Message);
            }
        }
    }

    public abstract class AbstractSplService : ISplService
    {
        /// <summary>
        /// Application base directory with the trailing separator trimmed, so paths are built by
        /// appending a backslash and a name. Utils also uses it to locate config.json.
        /// </summary>
        public static String processDirName = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        /// <summary>
        /// Folder where downloaded zips are saved and later copied from.
        /// </summary>
        protected static String localSourceDirName = processDirName + @"\wam";
        /// <summary>
        /// Path of the downloaded zip. DownloadPackage sets it, and ConnectRemotService in the HTTP
        /// subclass also assigns it. SetupSplPackage copies and deletes it, so a download must come
        /// before setup.
        /// </summary>
        protected String localSourceFileName;
        protected String localTempFileName;
        protected String localTempDirName;
        protected String devtoolsDirName;
        /// <summary>
        /// Set true when a download starts and cleared by StopDownloadPackage. The read loop checks
        /// it before each chunk.
        /// </summary>
        private bool startDownload;
        private String eclipseDropinsName;

        public abstract SplVersion GetRemotLastVersion();
        public abstract List<SplVersion> GetRemotVersionList();
        public abstract bool DownloadPackage(ProgressBar progressBar, Label label, string downloadVerssion);

        /// <summary>
        /// Init is virtual and runs from this constructor, before any subclass constructor body. An
        /// override can rely only on what base.Init and field initializers have set.
        /// </summary>
        public AbstractSplService()
        {
            Init();
        }

        protected virtual void Init()
        {
            Utils.LoadConfig();
            // Every working path hangs off devtoolsDirName. For example, DevToolsName "tools"
            // gives <app>\zsoft-wam-devs\tools\zsoft-wam\temp.zip as the temporary copy.
            devtoolsDirName = processDirName + @"\zsoft-wam-devs\" + ConfigProperties.DevToolsName;
            localTempFileName = devtoolsDirName + @"\zsoft-wam\temp.zip";
            localTempDirName = devtoolsDirName + @"\zsoft-wam";
            eclipseDropinsName = devtoolsDirName + @"\eclipse-oxygen\dropins";
        }

        /// <summary>
        /// Runs setting.bat from the tools folder, then clears ResetConfig and saves config.json.
        /// If the batch run fails, the config is left as it was and the error is rethrown with a
        /// prefixed message.
        /// </summary>
        public void InitSpl()
        {
            try
            {
                RunDevToolsBatFile("setting.bat");
                Utils.RetConfigSuccess();
            }
            catch(Exception e)
            {
                throw new Exception("初始化生产线失败：" + e.Message);
            }
        }

        public ServiceResult SetupSplPackage(String versionName)
        {
            String tempFileDirName = Path.GetDirectoryName(localTempFileName);
            if (!Directory.Exists(tempFileDirName))
            {
                Directory.CreateDirectory(tempFileDirName);
            }

            // File.Copy without overwrite throws if the target exists, so any earlier temp.zip is
            // removed first.
            if (File.Exists(localTempFileName))
            {
                File.Delete(localTempFileName);
            }
            File.Copy(localSourceFileName, localTempFileName);

            DirectoryInfo tempDirInfo = new DirectoryInfo(localTempDirName);
            // Clears sytazo directories left in zsoft-wam by an earlier run, so the backup moves
            // below don't fail on an existing destination.
            DeleteEclipseSytazoFiles(tempDirInfo);

            DirectoryInfo dropinsDirInfo = new DirectoryInfo(eclipseDropinsName);
            // The backup is the zsoft-wam folder itself, now holding the sytazo directories moved
            // out of dropins.
            DirectoryInfo backupDirectoryInfo = BackUpEclipseDropinsSytazoFiles(dropinsDirInfo);

            try
            {
                ZipUtils.ExtractFile(localTempFileName, eclipseDropinsName);
            }
            catch
            {
                // Rollback: removes whatever sytazo directories extraction left in dropins, moves
                // the backed-up ones back, and deletes both zip files. The next attempt therefore
                // needs a fresh download.
                DeleteEclipseSytazoFiles(dropinsDirInfo);
                ReplaceEclipseDropinsSytazoFiles(backupDirectoryInfo);
                File.Delete(localTempFileName);
                File.Delete(localSourceFileName);
                return ServiceResult.OnFailse("解压更新包失败，请重新进行更新操作");
            }

            // On success the backup is discarded. Only sytazo-named directories are deleted, so
            // other contents of zsoft-wam stay.
            DeleteEclipseSytazoFiles(backupDirectoryInfo);
            File.Delete(localTempFileName);
            File.Delete(localSourceFileName);

            // Runs after the backup cleanup and moves two named directories from zsoft-wam into
            // dropins.
            FixUpdateBug(backupDirectoryInfo);
            Utils.UpdateLocalVersion(versionName);
            // Deletes configuration\org.eclipse.osgi, if present, only after the new version has
            // been recorded.
            DeleteEclipseOsgiCache();

            return ServiceResult.QuestSuccess();
        }

        /// <summary>
        /// Only these two exact directory names are moved. Directory.Move throws if either already
        /// exists in dropins.
        /// </summary>
        private void FixUpdateBug(DirectoryInfo backupDirectoryInfo)
        {
            foreach (DirectoryInfo s in backupDirectoryInfo.GetDirectories())
            {
                if (s.Name.Equals("name.schedenig.eclipse.grepconsole_3.7.0") || s.Name.Equals("name.schedenig.eclipse.popupnotifications_1.0.0"))
                {
                    Directory.Move(s.FullName, eclipseDropinsName + @"\" + s.Name);
                }
            }
        }

        /// <summary>
        /// Moves every subdirectory of the backup folder into dropins, not only the sytazo ones.
        /// </summary>
        private void ReplaceEclipseDropinsSytazoFiles(DirectoryInfo backupDirectoryInfo)
        {
            foreach (DirectoryInfo s in backupDirectoryInfo.GetDirectories())
            {
                Directory.Move(s.FullName, eclipseDropinsName + @"\" + s.Name);
            }
        }

        /// <summary>
        /// Matching is a case-sensitive substring test on the directory name, and each match is
        /// deleted recursively.
        /// </summary>
        private void DeleteEclipseSytazoFiles(DirectoryInfo dirInfo)
        {
            foreach (DirectoryInfo s in dirInfo.GetDirectories())
            {
                if (s.Name.Contains("sytazo"))
                {
                    s.Delete(true);
                }
            }
        }

        private void DeleteEclipseOsgiCache()
        {
            String eclipseOsgiPath = devtoolsDirName + @"\eclipse-oxygen\configuration\org.eclipse.osgi";
            if (Directory.Exists(eclipseOsgiPath))
            {
                DirectoryInfo t = new DirectoryInfo(eclipseOsgiPath);
                t.Delete(true);
            }
        }

        /// <summary>
        /// Returns the zsoft-wam folder whether or not anything was moved, so the caller always has
        /// a directory to restore from.
        /// </summary>
        private DirectoryInfo BackUpEclipseDropinsSytazoFiles(DirectoryInfo dropinsDirInfo)
        {
            foreach (DirectoryInfo s in dropinsDirInfo.GetDirectories())
            {
                if (s.Name.Contains("sytazo"))
                {
                    Directory.Move(s.FullName, localTempDirName + @"\" + s.Name);
                }
            }
            return new DirectoryInfo(localTempDirName);
        }

        /// <summary>
        /// Starts the batch file with the tools folder as working directory and the argument "10",
        /// then waits for it to finish.
        /// </summary>
        private void RunDevToolsBatFile(string batFileName)
        {
            try
            {
                Process proc = new Process();
                proc.StartInfo.WorkingDirectory = devtoolsDirName;
                proc.StartInfo.FileName = batFileName;

                proc.StartInfo.Arguments = "10";

                proc.Start();
                proc.WaitForExit();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Returns the started process without waiting, so the caller decides whether to track it.
        /// </summary>
        public Process StartSpl()
        {
            return Process.Start(devtoolsDirName + @"\eclipse-oxygen\eclipse.exe");
        }

        public void StartUpdate()
        {
            // Path.Combine: Mono takes the updater's own program folder from the path it is started by.
            Process.Start(Path.Combine(processDirName, "升级生产线.exe"));
        }

        /// <summary>
        /// Fetches the response before touching the local file, then replaces the file and copies
        /// the stream into it chunk by chunk, updating the label and progress bar. Afterwards the
        /// file's SHA-1 must match the remote entry for the version; otherwise a message box is
        /// shown and false is returned.
        /// </summary>
        protected  bool DownloadPackage(WebRequest webRequest, string downloadVersionName ,ProgressBar progressBar, Label label)
        {
            Stream stream = null;
            FileStream fs = null;
            WebResponse webResponse = null;
            // Reset on each call, so a stop from an earlier download does not carry over.
            startDownload = true;
            try
            {
                // Requesting the response first means a failed request leaves any earlier file in
                // place.
                webResponse = webRequest.GetResponse();
                if (!Directory.Exists(localSourceDirName))
                {
                    Directory.CreateDirectory(localSourceDirName);
                }
                if (File.Exists(localSourceFileName))
                {
                    File.Delete(localSourceFileName);
                }
                fs = File.Create(localSourceFileName);
                //找到文件  
                webRequest.Method = "GET";
                webRequest.Timeout = ConfigProperties.TimeOut;
                // Data is read in 20,480-byte chunks, and each chunk is written to disk before
                // progress is updated.
                int bufferSize = 20480;
                int readCount = 1;
                //创建切片文件来读取文件  
                byte[] buffer = new byte[bufferSize];
                //打开网络流  
                stream = webResponse.GetResponseStream();
                //循环读取文件(然后就是写入到本地磁盘了)  
                int osize = 0;
                // The bar's maximum comes from the configured size, not from the server response.
                // For SplPackageSize 50 it is 52,428,800.
                int fileSize = ConfigProperties.SplPackageSize * 1024 * 1024;
                progressBar.Maximum = fileSize;
                progressBar.Minimum = 0;
                progressBar.Visible = true;
                label.Visible = true;
                // The loop ends when Read returns 0 at the end of the stream or when
                // StopDownloadPackage clears startDownload. A stopped download leaves a partial
                // file, which then fails the hash check.
                while (readCount > 0 && startDownload)
                {
                    //每次读字节，返回读到的字节个数  
                    readCount = stream.Read(buffer, 0, bufferSize);
                    //然后写磁盘  
                    fs.Write(buffer, 0, readCount);
                    osize += readCount;
                    // Integer division shows whole kilobytes, so 30,000 bytes displays as 29KB.
                    label.Text = "已下载:" + (osize / 1024).ToString() + "KB    版本号:" + downloadVersionName;
                    // Clamped because ProgressBar throws on a value above Maximum, which would
                    // happen when the file is bigger than the configured size.
                    progressBar.Value = Math.Min(osize, fileSize);
                    // Pumps pending UI messages so the bar repaints and a stop request can run
                    // between chunks. The loop itself runs on the calling thread.
                    Application.DoEvents();
                }
                //关闭流  
                stream.Close();
                stream.Dispose();
                webResponse.Close();
                fs.Close();
                fs.Dispose();

                // Hashes the saved file and compares the result with the remote entry's Sha1 by
                // exact string equality. Looking up that entry downloads the version list again,
                // and a missing entry throws into the catch below.
                if (!Utils.CalculateSHA1(localSourceFileName).Equals(FindRemotVersionByVersionName(downloadVersionName).Sha1))
                {
                    MessageBox.Show("下载的更新文件有缺失，请重新下载");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure closes whatever was opened, shows the exception message and returns
                // false. The partial file is left on disk.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
                if (webResponse != null)
                {
                    webResponse.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        private SplVersion FindRemotVersionByVersionName(string downloadVerssion)
        {
            // GetRemotVersionList in the HTTP service fetches version.json again. The result is
            // null when no entry has exactly this version string.
            return GetRemotVersionList().Find((a) =>
                 {
                     return downloadVerssion.Equals(a.Version);
                 });
        }

        public void StopDownloadPackage()
        {
            // Takes effect at the next chunk boundary, since only the read loop checks the flag.
            startDownload = false;
        }

        public String GetLocalVersionName()
        {
            return ConfigProperties.LocalVersionName;
        }

        public abstract ServiceResult ConnectRemotService();

        public String GetLocalVersionFileName()
        {
            return GetVersionFileName(ConfigProperties.LocalVersionName);
        }

        public String GetVersionFileName(string versionName)
        {
            // For version "1.2.3" this gives "sytazo.wam-1.2.3.zip", the name requested from the
            // server and saved locally.
            return "sytazo.wam-" + versionName + ".zip";
        }

        /// <summary>
        /// GetRemotLastVersion must return an entry, so ConnectRemotService must first have found
        /// one flagged IsNew == 1. If the local version equals it, only that version's message is
        /// returned. Otherwise each listed version newer than the local one is appended in list
        /// order. For local 1.0.1 and remote 1.0.3, 1.0.2, 1.0.1, the text holds 1.0.3 and then
        /// 1.0.2.
        /// </summary>
        public String GetAllVersionMessageStartWithLacalVersion()
        {
            StringBuilder sb = new StringBuilder(100);
            SplVersion splVersion = GetRemotLastVersion();
            if (GetLocalVersionName().Equals(splVersion.Version))
            {
                sb.Append("版本：" + splVersion.Version + ":\r\n");
                sb.Append(splVersion.Message);
                return sb.ToString();
            }
            List<SplVersion> splVersions = GetRemotVersionList();
            foreach (SplVersion v in splVersions)
            {
                // Uses System.Version, so both strings must parse, and 1.0.10 counts as newer than
                // 1.0.9.
                if (new Version(v.Version).CompareTo(new Version(GetLocalVersionName())) > 0)
                {
                    sb.Append("版本：" + v.Version + ":\r\n");
                    sb.Append(v.Message);
                    sb.Append("\r\n");
                    sb.Append("\r\n");
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Process-wide static configuration, filled by Utils.LoadConfig and written back by
    /// Utils.SaveConfig. LastRemotSplVersion and RemotSplVersionList are filled by
    /// ConnectRemotService and are never saved.
    /// </summary>
    public class ConfigProperties
    {
        public static int SplPackageSize { get; set; }
        /// <summary>
        /// No value is stored here: it reads and writes the user-scoped application setting, whose
        /// default is "http".
        /// </summary>
        public static String NetworkProtocol {
            get
            {
                return Properties.Settings.Default.NetworkProtocol;
            }
            set{
                Properties.Settings.Default.NetworkProtocol = value;
            }
        }
        public static String FtpUserName { get; set; }
        public static String FtpPwd { get; set; }
        public static String FtpHost { get; set; }
        public static String HttpHost { get; set; }
        public static int TimeOut { get; set; }
        public static String DevToolsName { get; set; }
        public static bool ResetConfig { get; set; }
        public static String LocalVersionName { get; set; }
        public static SplVersion LastRemotSplVersion { get; set; }
        public static List<SplVersion> RemotSplVersionList { get; set; }
    }
}
