/*
 * Starts the production line through the ISplService from Utils and then tells the user if a newer
 * remote version exists. Main may first reinitialise through InitSpl. With no local version it
 * runs the updater instead. Otherwise it starts the process, connects to the remote service and
 * fetches the latest remote version, returning at the first failure. The two Start helpers turn
 * exceptions into a message box.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using SplService;
using System.Threading;

namespace Client
{
    static class Program
    {
        /// <summary>
        /// Set from StartSpl; a null value tells Main the start failed.
        /// </summary>
        private static Process eclipseProcess;
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            ISplService isp = Utils.GetSplsersvice();
            if (ConfigProperties.ResetConfig)
            {
                try
                {
                    isp.InitSpl();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    return;
                }
            }
            string lv = isp.GetLocalVersionName();
            // A null local version means nothing is installed, so the updater runs instead of the
            // line.
            if (lv == null)
            {
                StartUpdate(isp);
                Application.Exit();
                return;
            }
            eclipseProcess = StartSpl(isp);
            if (eclipseProcess == null) { return; }
            if (!isp.ConnectRemotService().IsSuccess)
            {
                Application.Exit();
                return;
            }
            SplVersion rlv = isp.GetRemotLastVersion();
            // A missing or empty remote version ends Main without any prompt.
            if (rlv == null || String.IsNullOrEmpty(rlv.Version))
            {
                Application.Exit();
                return;
            }
            Thread.Sleep(3000);
            // String Equals is ordinal and case-sensitive, so any textual difference counts as a
            // new version.
            if (!lv.Equals(rlv.Version))
            {
                MessageBox.Show("发现新版本, 可关闭生产线，启动升级程序升级。版本更新详情：\r\n"+isp.GetAllVersionMessageStartWithLacalVersion(),"温馨提示");
            }
        }

        /// <summary>
        /// Asks every process named eclipse, in any letter case, to close its main window rather
        /// than killing it.
        /// </summary>
        private static void killProcess()
        {
            Process[] ps = Process.GetProcesses();
            for (int i = 0; i < ps.Length; i++)
            {
                if ("eclipse".Equals(ps[i].ProcessName.ToLower()))
                {
                    ps[i].CloseMainWindow();
                }
            }
        }

        /// <summary>
        /// Returns null on any exception, which Main treats as the signal to stop.
        /// </summary>
        private static Process StartSpl(ISplService splService)
        {
            try
            {
               return splService.StartSpl();
            }
            catch (Exception e)
            {
                MessageBox.Show("启动生产线出错：" + e.Message);
                Application.Exit();
                return null;
            }
        }

        private static void StartUpdate(ISplService splService)
        {
            try
            {
                splService.StartUpdate();
            }
            catch (Exception e)
            {
                MessageBox.Show("启动升级程序出错：" + e.Message);
                Application.Exit();
            }
        }
    }
}
