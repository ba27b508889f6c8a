/*
 * Shared pieces of the node library's auto-update: where the version file is fetched from and
 * kept, the version record, an MD5 file hash, a download into a file and a filtered unzip.
 * lcnode.dll and the auto-update's downloaded (.new) and saved version files live in the working
 * directory; the version classes keep their saved file in the folder above the exe.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Gamechain
{
    public static class common
    {
        /// <summary>
        /// The members of a version file that the auto-update uses. BuildTime is kept as a raw JSON
        /// node, so a numeric one (game-chain presets) and a string one (NS presets) both parse.
        /// </summary>
        public class NodeVersion
        {
            public JsonNode BuildTime { set; get; }
            public string NetworkID { set; get; }
            public string NodeHash { set; get; }
            public string DownloadURL { set; get; }
        }

        /// <summary>
        /// A download request: the source URL, the file it is written to, and the failure, if any.
        /// </summary>
        public class DownloadClsss
        {
            public string URL;
            public string DestPath;
            public Exception exception = null;

            public DownloadClsss(string url, string destPath)
            {
                URL = url;
                DestPath = destPath;
            }
        }

        public const string lcnodeFile = "lcnode.dll";

        internal static string downloadUrl = string.Empty;
        internal static string downloadFileName = string.Empty;
        /// <summary>
        /// The saved version file and the one just downloaded, both named after the version file
        /// in the working directory.
        /// </summary>
        public static string nodeVersionFile = string.Empty;
        public static string newNodeVersionFile = string.Empty;

        public static void SetDownloadInfo(string url, string fileName)
        {
            downloadUrl = url;
            downloadFileName = fileName;
            nodeVersionFile = Path.GetFullPath(fileName);
            newNodeVersionFile = Path.GetFullPath(fileName + ".new");
        }

        /// <summary>
        /// Lower-case hex MD5 of the file; empty when it is missing or can't be read.
        /// </summary>
        public static string GetFileHash(string path)
        {
            if (!File.Exists(path))
                return string.Empty;
            try
            {
                byte[] hash = MD5.HashData(File.ReadAllBytes(path));
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the whole reply first and writes DestPath only when it arrived, so a failed
        /// download leaves no file behind and its error in info.exception. The awaits don't come
        /// back to the caller's context, since the window waits on the task on its own thread.
        /// </summary>
        public static async Task TaskDownLoad(DownloadClsss info)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    byte[] data = await client.GetByteArrayAsync(info.URL).ConfigureAwait(false);
                    await File.WriteAllBytesAsync(info.DestPath, data).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                info.exception = ex;
            }
        }

        /// <summary>
        /// Extracts into directory only the entries whose file name is in filter; true when at
        /// least one was written.
        /// </summary>
        public static bool ExtractToDirectory(string zipPath, string directory, bool overwrite, string[] filter)
        {
            int extracted = 0;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (!filter.Contains(entry.Name))
                            continue;
                        entry.ExtractToFile(Path.Combine(directory, entry.Name), overwrite);
                        ++extracted;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return extracted > 0;
        }
    }
}
