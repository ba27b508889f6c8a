/*
 * Asks the download host for the node's version file and tells whether it names an update.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Gamechain
{
    public static class LauncherFunction
    {
        /// <summary>
        /// Downloads {url}/{fileName} to newNodeVersionFile and parses it into latest; false with
        /// null when either fails. With saveDownloaded set, a download identical to the saved
        /// nodeVersionFile is no update: false, with latest still filled.
        /// </summary>
        public static bool IsUpdateNodeInfo(out common.NodeVersion latest, bool saveDownloaded)
        {
            latest = null;
            common.DownloadClsss info = new common.DownloadClsss(common.downloadUrl + "/" + common.downloadFileName, common.newNodeVersionFile);
            common.TaskDownLoad(info).Wait();
            if (info.exception != null)
                return false;

            try
            {
                latest = JsonSerializer.Deserialize<common.NodeVersion>(File.ReadAllText(common.newNodeVersionFile), GalnoZo.AppJson.Options);
            }
            catch (Exception)
            {
                latest = null;
            }
            if (latest == null)
                return false;

            if (saveDownloaded && common.GetFileHash(common.nodeVersionFile) == common.GetFileHash(common.newNodeVersionFile))
                return false;
            return true;
        }
    }
}
