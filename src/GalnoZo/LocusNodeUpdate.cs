/*
 * Decides whether the node needs updating by comparing two version records read as JSON. One is
 * saved in the folder above the executable's folder, and one is downloaded from a configured URL.
 * The saved record fills m_latestNodeVersion and the download fills m_downloadNodeVersion;
 * accepting the download moves it into the saved slot and rewrites the file. The MD5 of the local
 * lcnode.dll is computed once at construction so it can be compared with the downloaded NodeHash.
 * Callers set the URL and file name, load the saved record, download, compare, then save. Separate
 * helpers delete the node database directory and the host account files next to the executable.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.RightsManagement;
using System.Net.Http;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace GalnoZo
{
    /// <summary>
    /// Json data 파싱용 클래스
    /// </summary>
    public class NodeVersion
    {
        /// <summary>
        /// Names are matched case-insensitively when read through AppJson.Options. BuildTime and
        /// BaseTime must be JSON numbers here, or parsing fails.
        /// </summary>
        public long BuildTime { set; get; }
        public long BaseTime { set; get; }
        public string? NodeHash { set; get; }
        /// <summary>
        /// Kept as a raw JSON node; GetGameSubscribeAccount expects it to be an array of strings.
        /// </summary>
        public JsonNode? SynthAccounts { set; get; }
        public string? DownloadURL { set; get; }    // not used
    }
    public class NodeVersionNS
    {
        /// <summary>
        /// Same record shape, but BuildTime is read from a JSON string, which the long-typed
        /// NodeVersion would reject.
        /// </summary>
        public string? BuildTime { set; get; }
        public long BaseTime { set; get; }
        public string? NodeHash { set; get; }
        public JsonNode? SynthAccounts { set; get; }
        public string? DownloadURL { set; get; }    // not used
    }

    public class LocusGetLatestNodeVersion
    {
        const string NODE_DB_PATH = "test_db";                     // 디비 루트 
        const string HOST_ACCOUNT_KEYSTORE_PATH = "hostAccount.keystore";  // 호스트 계정 
        const string HOST_ACCOUNS_STATUS_PATH = "hostAccount.status";      // 합성 상태

        /// <summary>
        /// url 정보 및 파일명 정보 확인후 다운로드 후 확인시 초기화 할수있도록 설정. 
        /// </summary>
        string latest_node_url = @"";
        /// <summary>
        /// Default file name; SetLatestFName replaces it and is the only place the save path is
        /// built from it.
        /// </summary>
        string LATEST_NODE_VERSION_FNAME = @"latest_node_version.json";
        /// <summary>
        /// Downloaded version information from URL
        /// </summary>
        string m_node_version_save_path;
        /// <summary>
        /// True while DownloadNewNodeVersionInfo runs; every exit path of that method clears it.
        /// </summary>
        bool m_request = false;
        NodeVersion? m_latestNodeVersion = null;
        /// <summary>
        /// Record from the last successful download; SaveRecentltyDownloadVersionInfo moves it out
        /// and leaves this null.
        /// </summary>
        NodeVersion? m_downloadNodeVersion = null;

        /// <summary>
        /// Outcome of the last download attempt; NO_ERROR is set only after the JSON has parsed.
        /// </summary>
        NODE_VERSION_UPDATE_ERROR m_NodeVersionUpdateError;

        public NODE_VERSION_UPDATE_ERROR LatestNodeVerionUpdateError
        {
            get
            { return m_NodeVersionUpdateError; }
        }
        const string node_dll_path = @"lcnode.dll";
        /// <summary>
        /// Lowercase hex MD5 taken once in the constructor; it is empty if the dll was missing or
        /// unreadable at that moment.
        /// </summary>
        string m_node_dll_hash = string.Empty;

        string save_directory = @"";
        public LocusGetLatestNodeVersion()
        {
            m_node_dll_hash = get_node_dll_hash();
            // On failure the save path is set empty, so load_save_version returns false until
            // SetLatestFName builds a path.
            if(!get_save_node_version_path(out save_directory))
            {
                m_node_version_save_path = string.Empty;
                return;
            }
        }

        public void SetUrl(string url)
        {
            // The request URL is this value, a slash and the file name, so base X gives
            // X/latest_node_version.json.
            latest_node_url = url;
        }

        public void SetLatestFName(string filename)
        {
            LATEST_NODE_VERSION_FNAME = filename;
            // Example: save directory C:\a and name v.json give C:\a\v.json. Call this before
            // loading or saving the record.
            m_node_version_save_path = this.save_directory + @"\" + LATEST_NODE_VERSION_FNAME;
        }
        /// <summary>
        /// 노드 디비 생성시간 반환. 업데이트 확인용 
        /// </summary>
        /// <returns></returns>
        public string GetBuildTime()
        {
            string buildTime = String.Empty;
            if(m_latestNodeVersion != null)
            {
                // Empty when no record is loaded; otherwise the numeric BuildTime as decimal text.
                buildTime = m_latestNodeVersion.BuildTime.ToString();
            }
            return buildTime;
        }
        /// <summary>
        /// node_dll.dll md5key 얻기 
        /// </summary>
        /// <returns></returns>
        public string GetNodeDLLHash()
        {
            return m_node_dll_hash;
        }
        /// <summary>
        /// Get Game Subscribe account from last save or downloadinfo 
        /// </summary>
        /// <returns></returns>
        public string GetGameSubscribeAccount()
        {
            string account = String.Empty;
            if (m_latestNodeVersion == null)
                return String.Empty;
            if(m_latestNodeVersion.SynthAccounts == null)
                return String.Empty;
            // AsArray and GetValue<string> throw when SynthAccounts is not an array of strings.
            JsonArray? set_accounts = m_latestNodeVersion.SynthAccounts.AsArray();
            if (set_accounts != null)
            {
                int length = set_accounts.Count;
                // Each pass overwrites account, so the last entry wins: ["a","b","c"] gives "c",
                // and an empty array gives an empty string.
                for (int i = 0; i < length; ++i)
                {
                    account = set_accounts[i].GetValue<string>();
                }
            }
            return account;
        }

        public bool load_save_version()
        {
            // Returns false without reading when no save path is set or the file is absent.
            if (this.m_node_version_save_path == string.Empty)
                return false;
            FileInfo finfo = new FileInfo(this.m_node_version_save_path);
            if (!finfo.Exists)
                return false;
            using (System.IO.StreamReader sr = new System.IO.StreamReader(this.m_node_version_save_path))
            {
                string read_string = sr.ReadToEnd();

                // Parse errors leave this method as exceptions, because the read is not wrapped.
                m_latestNodeVersion = JsonSerializer.Deserialize<NodeVersion>(read_string, GalnoZo.AppJson.Options);
            }
            return true;
        }

        public bool ReadLocalNodeSaveVersion()
        {
            return false;
        }
        /// <summary>
        /// node_latest_version.json 다운로드 요청 여부 확인 
        /// </summary>
        /// <returns></returns>
        public bool WasDownloadRequest()
        {
            return this.m_request;
        }
        /// <summary>
        /// node_latest_version.json 정보 다운로드 요청  / 스레드 실행중에는 재요청하지 않는다 
        /// json 파일 정보 얻기.
        /// </summary>
        public void DownloadNewNodeVersionInfo()
        {
            // A call made while a download is running returns at once and leaves the error state
            // unchanged.
            if (this.m_request)
                return;
            this.m_request = true;

            string url = this.latest_node_url + "/" + LATEST_NODE_VERSION_FNAME;
            using (HttpClient client = new HttpClient()) 
            {
                try
                {
                    var task = client.GetByteArrayAsync(url);
                    // Polls the task in a loop on the calling thread until it completes
                    // successfully, is cancelled or faults, so this method blocks for the whole
                    // download.
                    while(!task.IsCompletedSuccessfully)
                    {
                        if(task.IsCanceled)
                        {
                            m_NodeVersionUpdateError   =NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                            m_request = false;
                            return;
                        }
                        if(task.Exception != null)
                        {
                            m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                            m_request = false;
                            return;
                        }
                    }

                    // Encoding.Default is UTF-8 on .NET 6, so the body is decoded as UTF-8.
                    string strJson = System.Text.Encoding.Default.GetString(task.Result);
                    try
                    {
                        m_downloadNodeVersion = JsonSerializer.Deserialize<NodeVersion>(strJson, GalnoZo.AppJson.Options);
                    }
                    catch(NotSupportedException)
                    {
                        // Either parse failure maps to JSON_PARSING_ERROR. The download slot keeps
                        // whatever it held before, since the assignment never ran.
                        m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.JSON_PARSING_ERROR;
                        m_request = false;
                        return;
                    }
                    catch(System.Text.Json.JsonException)
                    {
                        m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.JSON_PARSING_ERROR;
                        m_request = false;
                        return;
                    }
                    
                }
                catch(InvalidOperationException)
                {
                    // Every other failure maps to HTTP_FAILED and clears the guard so that a later
                    // call can try again.
                    m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                    m_request = false;
                    return;
                }
                catch (HttpRequestException)
                {
                    m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                    m_request = false;
                    return;
                }
                catch(TaskCanceledException)
                {
                    m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                    m_request = false;
                    return;
                }
                catch(Exception)
                {
                    m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                    m_request = false;
                    return;
                }
            }
            m_request = false;
            m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.NO_ERROR;
        }
        /// <summary>
        /// save version 과 다운로드된 버전 정보 확인 
        /// </summary>
        /// <returns></returns>
        public NODE_UPDATE_STATE CompareSavedVersionAndDownloadVerssion()
        {
            // With nothing saved (load_save_version failed or was not called), an update is forced
            // whatever the download says.
            if (m_latestNodeVersion == null)
            { 
                return NODE_UPDATE_STATE.FORCE_UPDATE;
            }
            //if no changed return false else true
            if (m_downloadNodeVersion != null && m_latestNodeVersion.BaseTime != m_downloadNodeVersion.BaseTime)
            {
                // Only BaseTime decides: saved 100 and downloaded 120 give SELECT_UPDATE, and
                // equal values give NO_UPDATE, whatever BuildTime or NodeHash say. With no
                // downloaded record (none succeeded yet, or it was saved) it is NO_UPDATE.
                return NODE_UPDATE_STATE.SELECT_UPDATE;
            }
            return NODE_UPDATE_STATE.NO_UPDATE;
        }

        /// <summary>
        /// dll 이 새로운것이 업데이트 되어야하는지 확인 
        /// </summary>
        /// <returns></returns>
        public NODE_DLL_COMPARE GetNodeDllCompare()
        {
            // A missing downloaded record, or a missing or empty downloaded hash, always counts as
            // different.
            if(m_downloadNodeVersion?.NodeHash == string.Empty || m_downloadNodeVersion?.NodeHash == null)
            {
                return NODE_DLL_COMPARE.NotEqual;
            }
            // Ordinal, case-sensitive match against the lowercase local hash, so "AB01" and "ab01"
            // compare NotEqual.
            if (m_node_dll_hash != m_downloadNodeVersion.NodeHash)
            { 
                return NODE_DLL_COMPARE.NotEqual;
            }
            return NODE_DLL_COMPARE.Equal;
        }
        

        public void SaveRecentltyDownloadVersionInfo()
        {
            if (m_downloadNodeVersion == null)
                return;
            // The download becomes the saved record and its slot is cleared, so until a new
            // download the compare methods give NO_UPDATE and NotEqual.
            m_latestNodeVersion = m_downloadNodeVersion;
            m_downloadNodeVersion = null;
            // Written with default options, so keys keep their declared casing, and
            // load_save_version reads them back case-insensitively. The file is overwritten.
            string json_string = JsonSerializer.Serialize<NodeVersion>(m_latestNodeVersion);
            
            System.IO.File.WriteAllText(m_node_version_save_path, json_string);
        }


        public void DeleteNodeDB()
        {
            // 현재 디렉토리에 존재하는 디비를 삭제
            string currPath = Process.GetCurrentProcess().MainModule.FileName;
            string exeDir = string.Empty;
            int last_index = 0;
            last_index = currPath.LastIndexOf("\\");
            if (last_index > 0)
            {
                exeDir = currPath.Substring(0,last_index);
            }

            string currDB_path = exeDir + @"\" + NODE_DB_PATH;
            System.IO.DirectoryInfo curr_db_directory = new System.IO.DirectoryInfo(currDB_path);
            if (!curr_db_directory.Exists)
            {
                return;
            }
            // Recursive delete: the directory and everything inside it are removed. A missing
            // directory has already returned above.
            curr_db_directory.Delete(true);
        }

        void DeleteFile(string path)
        {
            System.IO.FileInfo fileinfo = new System.IO.FileInfo(path);
            if (!fileinfo.Exists)
            {
                return;
            }
            fileinfo.Delete();
        }

        public void DeleteHostAccountFiles()
        {
            string exeDir = string.Empty;
            int last_index = 0;
            List<string> paths = new List<string>();
           
            string currPath = Process.GetCurrentProcess().MainModule.FileName;
            last_index = currPath.LastIndexOf("\\");
            if (last_index > 0)
            {
                exeDir = currPath.Substring(0, last_index);
            }

            // Both host account files sit beside the executable, not in the working directory.
            paths.Add(exeDir + @"\" + HOST_ACCOUNT_KEYSTORE_PATH);
            paths.Add(exeDir + @"\" + HOST_ACCOUNS_STATUS_PATH);
            for (int i = 0; i < paths.Count; ++i)
            {
                DeleteFile(paths[i]);
            }

            paths.Clear();
        }


        /// <summary>
        /// Returns the parent of the executable's folder: C:\a\b\x.exe gives C:\a\b, then C:\a.
        /// </summary>
        public static bool get_save_node_version_path(out string out_path)
        {
            string currPath = Process.GetCurrentProcess().MainModule.FileName;
            string exeDir = string.Empty;
            string bellenorDir = string.Empty;
            int last_index = 0;
            last_index = currPath.LastIndexOf("\\");
            if (last_index > 0)
            {
                exeDir = currPath.Substring(0, last_index);
            }

            // An executable folder with no backslash after its first character, such as C: for
            // C:\x.exe, has no parent here, so the method returns false with an empty path.
            last_index = exeDir.LastIndexOf(@"\");
            if (last_index > 0)
            {
                bellenorDir = exeDir.Substring(0, last_index);
            }
            else
            {
                bellenorDir = exeDir;
                out_path = string.Empty;
                return false;
            }

            out_path = bellenorDir;
            return true;
        }

        /// <summary>
        /// Hashes lcnode.dll, a relative path resolved against the working directory. A missing
        /// file, a read error or a hashing error all yield an empty string.
        /// </summary>
        static string get_node_dll_hash()
        {
            string key = string.Empty;

            byte[] bytefile = null;
            byte[] hashvalue = null;

            FileInfo finfo = new FileInfo(node_dll_path);
            if (!finfo.Exists)
            {
                return key;
            }
            try
            {
                bytefile = File.ReadAllBytes(node_dll_path);
            }
            catch(Exception)
            {
                return string.Empty;
            }
            // dll hash check 
            MD5 md5 = MD5.Create();
            try
            {
                hashvalue = md5.ComputeHash(bytefile);
            }
            catch(Exception)
            {
                return string.Empty;
            }
            // BitConverter gives AB-01 for bytes 0xAB and 0x01; removing the dashes and lowering
            // the case gives ab01.
            key = BitConverter.ToString(hashvalue).Replace("-", "").ToLower();

            return key;
        }

    }
}
