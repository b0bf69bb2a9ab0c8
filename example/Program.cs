using System;
using System.Windows.Forms;
using SplService;

namespace Example
{
    /// <summary>
    /// The updater 升级生产线.exe: downloads the server's latest package and installs it into
    /// Eclipse's dropins. Ctrl+C during the download stops it.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ISplService isp = Utils.GetSplsersvice();
            ServiceResult connect = isp.ConnectRemotService();
            if (!connect.IsSuccess)
            {
                Console.WriteLine(connect.Message);
                return;
            }
            string version = isp.GetRemotLastVersion().Version;
            Label label = new Label();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                isp.StopDownloadPackage();
            };
            if (!isp.DownloadPackage(new ProgressBar(), label, version))
            {
                return;
            }
            ServiceResult setup = isp.SetupSplPackage(version);
            Console.WriteLine(label.Text);
            Console.WriteLine(setup.IsSuccess ? isp.GetLocalVersionName() : setup.Message);
        }
    }
}
