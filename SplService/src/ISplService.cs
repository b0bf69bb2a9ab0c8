/*
 * Contract for checking remote versions of a tool package, downloading one with progress shown in
 * WinForms controls, installing it, and launching the tools or the updater. Callers take results
 * as ServiceResult, bool or Process.
 */
using System.Collections.Generic;
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace SplService
{
    public interface ISplService
    {
        ServiceResult ConnectRemotService();

        List<SplVersion> GetRemotVersionList();
        SplVersion GetRemotLastVersion();
        String GetLocalVersionName();
        String GetLocalVersionFileName();
        String GetAllVersionMessageStartWithLacalVersion();
        void InitSpl();
        ServiceResult SetupSplPackage(String versionName);
        bool DownloadPackage(ProgressBar progressBar, Label label, string downloadVersionName);
        void StopDownloadPackage();
        Process StartSpl();
        void StartUpdate();
    }
}
