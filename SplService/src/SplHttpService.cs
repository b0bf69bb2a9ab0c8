/*
 * Fetches the version list as JSON from the configured HTTP host under /wam/v5/, sorts it newest
 * first, and downloads a version's zip from the same base address. ConnectRemotService caches the
 * list and the entry flagged IsNew == 1 in ConfigProperties. GetRemotLastVersion reads only that
 * cache, so ConnectRemotService must run first. GetRemotVersionList instead downloads version.json
 * again on every call. The streaming download and hash check are done by the base class's
 * protected DownloadPackage.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Windows.Forms;
using System.Net;
using Newtonsoft.Json;

namespace SplService
{
    public class SplHttpService : AbstractSplService
    {
        private String v5HttpAddress;
        public override ServiceResult ConnectRemotService()
        {
            try
            {
                // Any failure here, network or JSON, becomes a failed ServiceResult carrying the
                // exception message.
                ConfigProperties.RemotSplVersionList=GetV5SplVersions();
                ConfigProperties.LastRemotSplVersion = ConfigProperties.RemotSplVersionList.Find((x) =>
                {
                    return x.IsNew == 1;
                }); 
                if(ConfigProperties.LastRemotSplVersion!=null)
                    localSourceFileName = localSourceDirName + @"\" + ConfigProperties.LastRemotSplVersion.Version;
                return ServiceResult.QuestSuccess();
            }
            catch(Exception e)
            {
                return ServiceResult.OnFailse(e.Message);
            }
        }

        protected override void Init()
        {
            base.Init();
            // base.Init must run first because it loads config.json, which fills HttpHost.
            this.v5HttpAddress = "http://" + ConfigProperties.HttpHost + "/wam/v5/";
        }

        public override SplVersion GetRemotLastVersion()
        {
                return ConfigProperties.LastRemotSplVersion;
        }

        public override List<SplVersion> GetRemotVersionList()
        {
            return GetV5SplVersions();
        }

        public override bool DownloadPackage(ProgressBar progressBar, Label label, string downloadVersionName)
        {
            string fileName = GetVersionFileName(downloadVersionName);
            this.localSourceFileName = localSourceDirName + @"\" + fileName;
            WebRequest webRequest = WebRequest.Create(v5HttpAddress + fileName);
            return DownloadPackage(webRequest, downloadVersionName, progressBar, label);
        }

        private  List<SplVersion> GetV5SplVersions()
        {
            List<SplVersion> versions = JsonConvert.DeserializeObject<List<SplVersion>>(Utils.DownloadJsonString(v5HttpAddress + "version.json"));
 
            versions.Sort(this.SortByVersionDescending);
            return versions;
        }

        private int SortByVersionDescending(SplVersion v1, SplVersion v2)
        {
            // The operands are swapped to give descending order. System.Version compares
            // numerically, so "1.2.10" sorts before "1.2.9".
            return new Version(v2.Version).CompareTo(new Version(v1.Version));
        }
    }
}
