/*
 * Tracks the node's version info: it reads a saved JSON copy from the folder one level above the
 * executable's folder, downloads a newer copy from a configured URL, and compares them by
 * BaseTime. It also compares the downloaded NodeHash with an MD5 of lcnode.dll. Call SetUrl and
 * SetLatestFName before loading, downloading or saving, because they build the request URI and the
 * save path. A download changes nothing saved until SaveRecentltyDownloadVersionInfo promotes it
 * and writes it to disk. Other helpers delete the node database folder and host account files
 * beside the executable, and LocusLibrary sends JSON to a native library call that turns a string
 * into hex bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Net.Http.Headers;
using System.Text;
using System.Diagnostics;

namespace GalnoZo
{
    //Locus CoL Node Latest 버전과 서버 다운로드 버전을 비교하는 클래스    
    public class LocusGetLatestNodeVersionNS
    {
        /// <summary>
        /// DeleteNodeDB, DeleteHostAccountFiles and ExistsHostKeysotreFile join these names to the
        /// executable's folder, not to the working directory.
        /// </summary>
        const string NODE_DB_PATH = "test_db";
        const string HOST_ACCOUNT_KEYSTORE_PATH = "hostAccount.keystore";
        const string HOST_ACCOUNTS_STATUS_PATH = "hostAccount.status";

        /// <summary>
        /// This is a relative path, so get_node_dll_hash resolves it against the process's current
        /// directory rather than the executable's folder.
        /// </summary>
        private const string node_dll_path = "lcnode.dll";
        private string m_node_version_save_path;
        /// <summary>
        /// Set while DownloadNewNodeVersionInfo runs, so a second call returns at once; every exit
        /// from that method clears it again.
        /// </summary>
        private bool m_request = false;
        /// <summary>
        /// Stays null until load_save_version or SaveRecentltyDownloadVersionInfo fills it;
        /// CompareSavedVersionAndDownloadVerssion treats null as a forced update.
        /// </summary>
        private NodeVersionNS m_latestNodeVersion = null;       // 로컬 Node 버젼
        private NodeVersionNS m_downloadNodeVersion = null;     // 다운로드 Node 버젼
        /// <summary>
        /// Holds the outcome of the last finished download and keeps its default value until
        /// DownloadNewNodeVersionInfo sets it.
        /// </summary>
        private NODE_VERSION_UPDATE_ERROR m_NodeVersionUpdateError;

        public NODE_VERSION_UPDATE_ERROR LatestNodeVerionUpdateError
        {
            get { return m_NodeVersionUpdateError; }
           
        }

        // API 서버의 다운로드 URL
        private string latest_node_url = "";
        private string LATEST_NODE_VERSION_FNAME = "latest_node_version.json";
        private string m_node_dll_hash = string.Empty;

        /// <summary>
        /// The constructor fills this with the folder one level above the executable's folder, and
        /// leaves it empty when that parent can't be found.
        /// </summary>
        private string save_directory = "";

        /// <summary>
        /// Hashes lcnode.dll once here; a later change to the file is only seen after
        /// UpdateNodeDLLHash.
        /// </summary>
        public LocusGetLatestNodeVersionNS()
        {
            m_node_dll_hash = get_node_dll_hash();
            if (get_save_node_version_path(out save_directory) == false)
            {
                m_node_version_save_path = string.Empty;
                return;
            }
        }
        public void SetUrl(string url)
        {
            latest_node_url = url;
        }
        public void SetLatestFName(string filename)
        {
            LATEST_NODE_VERSION_FNAME = filename;
            // Builds the path that load_save_version and SaveRecentltyDownloadVersionInfo use, so
            // call this before either of them. With save_directory "C:\Game" and the default name,
            // it gives "C:\Game\latest_node_version.json".
            m_node_version_save_path = save_directory + "\\" + LATEST_NODE_VERSION_FNAME;
        }
        public string GetBuildTime()
        {
            string ret = string.Empty;
            if (m_latestNodeVersion != null)
                ret = m_latestNodeVersion.BuildTime;

            return ret;
        }
        public string GetNodeDLLHash()
        {
            return m_node_dll_hash;
        }

        public void UpdateNodeDLLHash()
        {
            m_node_dll_hash = get_node_dll_hash();
        }

        public string GetGameSubscribeAccount()
        {
            string ret = string.Empty;

            if (m_latestNodeVersion == null)
                return string.Empty;

            if (m_latestNodeVersion.SynthAccounts == null)
                return string.Empty;

            var jarray = m_latestNodeVersion.SynthAccounts.AsArray();
            if (jarray != null)
            { 
                // Each pass overwrites ret, so the result is the string of the last array element,
                // and an empty array gives an empty string.
                for (int i = 0; i < jarray.Count; i++)
                { 
                    ret = jarray[i].GetValue<string>();
                }
            }

            return ret;
        }

        public bool load_save_version()
        {
            if (m_node_version_save_path == string.Empty)
                return false;

            // A missing file returns false without touching m_latestNodeVersion, so any earlier
            // value stays.
            FileInfo fi = new FileInfo(m_node_version_save_path);
            if (!fi.Exists)
            { 
                return false;
            }

            using(var stream = new StreamReader(m_node_version_save_path))
            {
                // Replaces the saved copy with the file's content; malformed JSON throws from here
                // to the caller.
                m_latestNodeVersion = JsonSerializer.Deserialize<NodeVersionNS>(stream.ReadToEnd(), AppJson.Options);
            }

            return true;
        }
        
        // 로컬 Node 버젼 체크
        public bool ReadLocalNodeSaveVersion()
        {
            return false;
        }

        public bool WasDownloadRequest()
        { 
            return m_request;
        }

        // 서버에서 Node 최신 버젼 정보 다운로드
        public void DownloadNewNodeVersionInfo()
        {
            if (m_request)
                return;

            m_request = true;
            // The URI is the base URL, a slash and the file name; for example, base "X" with the
            // default name gives "X/latest_node_version.json".
            string uri = latest_node_url + "/" + LATEST_NODE_VERSION_FNAME;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    var aTask = client.GetByteArrayAsync(uri);
                    // Polls the task on this thread until it finishes successfully. A faulted task
                    // never becomes successful, so cancellation or a fault ends the wait early
                    // with HTTP_FAILED.
                    while (aTask.IsCompleted == false || aTask.IsCompletedSuccessfully == false)
                    {
                        if (aTask.IsCanceled)
                        {
                            m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                            m_request = false;
                            return;
                        }
                        if (aTask.Exception != null)
                        {
                            m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                            m_request = false;
                            return;
                        }
                    }
                    byte[] fileBytes = aTask.Result;
                    // On .NET 6, Encoding.Default is UTF-8, so the bytes are decoded as UTF-8.
                    string strJson = Encoding.Default.GetString(fileBytes);
                    try
                    {
                        // The parsed result goes only into m_downloadNodeVersion; the saved copy
                        // changes only in SaveRecentltyDownloadVersionInfo.
                        m_downloadNodeVersion = JsonSerializer.Deserialize<NodeVersionNS>(strJson, AppJson.Options);
                    }
                    catch (NotSupportedException)
                    {
                        m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.JSON_PARSING_ERROR;
                        m_request = false;
                        return;
                    }
                    catch (JsonException)
                    {
                        m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.JSON_PARSING_ERROR;
                        m_request = false;
                        return;
                    }

                }
                catch (InvalidOperationException)
                {
                    // Each failure path leaves m_downloadNodeVersion as it was and clears
                    // m_request, so a later call can try again.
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
                catch (TaskCanceledException)
                {
                    m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                    m_request = false;
                    return;
                }
                catch (Exception)
                {
                    m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.HTTP_FAILED;
                    m_request = false;
                    return;
                }
            }
            m_request = false;
            // NO_ERROR is set only on this path, after the download and the parse have both
            // succeeded.
            m_NodeVersionUpdateError = NODE_VERSION_UPDATE_ERROR.NO_ERROR;
            return;
        }
        
        public NODE_UPDATE_STATE CompareSavedVersionAndDownloadVerssion(bool lcnode_dll_updated = false)
        {
            // With no saved copy there is nothing to compare against, so an update is required.
            if (m_latestNodeVersion == null)
                return NODE_UPDATE_STATE.FORCE_UPDATE;

            // Only BaseTime decides the result; copies that differ in other fields still give
            // NO_UPDATE, and so does no downloaded copy (none succeeded yet, or it was saved).
            if(m_downloadNodeVersion != null && m_latestNodeVersion.BaseTime != m_downloadNodeVersion.BaseTime)
            {
                return NODE_UPDATE_STATE.SELECT_UPDATE;
            }
            return NODE_UPDATE_STATE.NO_UPDATE;
        }

        public NODE_DLL_COMPARE GetNodeDllCompare()
        {
            // No downloaded copy, or an empty or null hash in it, never matches, even when the local
            // hash is also empty because lcnode.dll is absent.
            if (m_downloadNodeVersion?.NodeHash == string.Empty || m_downloadNodeVersion?.NodeHash == null)
            {
                return NODE_DLL_COMPARE.NotEqual;
            }
            if (m_node_dll_hash != m_downloadNodeVersion.NodeHash)
            {
                return NODE_DLL_COMPARE.NotEqual;
            }
            return NODE_DLL_COMPARE.Equal;
        }

        // 최신 Node버젼 정보 저장
        public void SaveRecentltyDownloadVersionInfo()
        {
            if (m_downloadNodeVersion == null)
                return;

            // Promotes the download to the saved copy and clears it, so a second call does nothing
            // until another download succeeds.
            m_latestNodeVersion = m_downloadNodeVersion;
            m_downloadNodeVersion = null;

            string jsonString;
            // Serialized with default options, while load_save_version and
            // DownloadNewNodeVersionInfo read with AppJson.Options.
            jsonString = JsonSerializer.Serialize(m_latestNodeVersion); 
            File.WriteAllText(m_node_version_save_path, jsonString);
        }

        public void DeleteNodeDB()
        {
            string modulePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string sGameBinPath = string.Empty;
            int index = 0;
            // Cuts the file name off at the last backslash. If no backslash is found after the
            // first character, the folder stays empty and the path becomes "\test_db".
            index = modulePath.LastIndexOf("\\");
            if (index > 0)
            {
                sGameBinPath = modulePath.Substring(0, index);
            }
            string node_database_directory_path = sGameBinPath + "\\" + NODE_DB_PATH;
            DirectoryInfo di = new DirectoryInfo(node_database_directory_path);
            if (!di.Exists)
                return;
            // The recursive delete removes the database folder together with all of its contents.
            di.Delete(true);
        }
        /// <summary>
        /// Skips a file that doesn't exist, so deleting the same file twice does nothing the second
        /// time.
        /// </summary>
        void DeleteFile(string path)
        {
            FileInfo fi = new FileInfo(path);
            if(!fi.Exists) 
                return;
            fi.Delete();
        }
        public void DeleteHostAccountFiles()
        {
            string modulePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string sGameBinPath = string.Empty;
            int index = 0;

            List<string> paths = new List<string>();

            index = modulePath.LastIndexOf("\\");
            if (index > 0)
                sGameBinPath = modulePath.Substring(0, index);

            paths.Add(sGameBinPath + "\\" + HOST_ACCOUNT_KEYSTORE_PATH);
            paths.Add(sGameBinPath + "\\" + HOST_ACCOUNTS_STATUS_PATH);

            // Deletes the keystore before the status file, and skips either one if it is absent.
            for (int i = 0; i < paths.Count; i++)
            {
                DeleteFile(paths[i]);
            }
            paths.Clear();
        }

        ///////static functions///////
        public static bool get_save_node_version_path(out string out_path)
        {
            string modulePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string sGameBinPath = string.Empty;
            string sSaveVersionPath = string.Empty;
            int index = 0;
            index = modulePath.LastIndexOf("\\");
            if (index > 0)
            {
                sGameBinPath = modulePath.Substring(0, index);
            }

            // Goes up one more level. For example, "C:\Game\bin\app.exe" gives "C:\Game\bin" and
            // then "C:\Game". A folder with no further backslash, such as "C:", returns false with
            // an empty path.
            index = sGameBinPath.LastIndexOf("\\");
            if (index > 0)
            {
                sSaveVersionPath = sGameBinPath.Substring(0, index);
            }
            else
            { 
                sSaveVersionPath = sGameBinPath;
                out_path = string.Empty;
                return false;
            }

            out_path = sSaveVersionPath;
            return true;
        }

        public bool ExistsHostKeysotreFile()
        {
            string modulePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string sGameBinPath = string.Empty;
            int index = 0;
            index = modulePath.LastIndexOf("\\");
            if (index > 0)
            {
                sGameBinPath = modulePath.Substring(0, index);
            }
            // Checks only that the keystore file exists beside the executable, not what it
            // contains.
            FileInfo fi = new FileInfo(sGameBinPath + "\\" + HOST_ACCOUNT_KEYSTORE_PATH);
            if (!fi.Exists)
                return false;

            return true;
        }

        static string get_node_dll_hash()
        {
            string dllHash = string.Empty;
            byte[] dllByteData = null;
            byte[] dllHashData = null;

            FileInfo fi = new FileInfo(node_dll_path);
            if (!fi.Exists)
                return dllHash;

            try
            {
                dllByteData = File.ReadAllBytes(node_dll_path);
            }
            catch (Exception ex)
            {
                // A read or hash failure returns an empty string, the same as a missing file, and
                // GetNodeDllCompare never treats that as equal.
                return string.Empty;
            }

            var md5 = System.Security.Cryptography.MD5.Create();
            try
            {
                dllHashData = md5.ComputeHash(dllByteData);
            }
            catch (Exception ex)
            {
                return string.Empty;
            }

            // MD5 gives 16 bytes. BitConverter writes them as "AB-12-…", and removing the dashes
            // and lowering the case gives 32 lowercase hex characters to compare with NodeHash.
            dllHash = BitConverter.ToString(dllHashData).Replace("-", "").ToLower();
            return dllHash;
        }
    }

    /// <summary>
    /// Holds the Code and Message read from a native reply's Error field.
    /// </summary>
    public class ErrorInfo
    { 
        public int Code {  get; set; }
        public string Message { get; set; }
    }

    // 러스트 모듈과의 반환 구조체
    public class Reponse<T>
    { 
        public T Result { get; set; }   // 반환 성공하면 데이터 유지
        public ErrorInfo Error { get; set; }    // 에러시 반환
        
    }

    public class LocusLibrary
    {
        /// <summary>
        /// Call passes null-terminated UTF-8 bytes for the method name and the JSON argument, and
        /// uses the returned int as the reply length in bytes.
        /// </summary>
        [DllImport("test_lclib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CallLclib(byte[] method, byte[] param, IntPtr outputBuffer, int outputBufferSize);
        unsafe private static string StringFromUTF8(IntPtr nativeUTF8, int size)
        {
            byte* pc = (byte*)nativeUTF8.ToPointer();
            byte[] arrByte = new byte[size];
            // Copies exactly size bytes, so the reply doesn't need a terminator.
            Marshal.Copy(nativeUTF8, arrByte, 0, size);
            return Encoding.UTF8.GetString(arrByte);
        }
        private static Reponse<TRET> Call<TRET, TARG>(string methodName, TARG param)
        {
            IntPtr result = System.IntPtr.Zero;
            // A fixed 64 KB reply buffer is allocated for each call and freed as soon as the reply
            // has been copied out.
            int resultSize = 64 * 1024; // 64KB;
            result = Marshal.AllocHGlobal(resultSize);
            var paramString = JsonSerializer.Serialize(param);

            // The terminators are added before encoding, so the native side receives C-style
            // strings.
            methodName += '\0';
            paramString += '\0';
            int len = LocusLibrary.CallLclib(Encoding.UTF8.GetBytes(methodName), Encoding.UTF8.GetBytes(paramString), result, resultSize);
            var tmp = LocusLibrary.StringFromUTF8(result, len);
            Marshal.FreeHGlobal(result);
            result = System.IntPtr.Zero;

            // The reply is read as a Reponse, so either Result or Error carries the outcome.
            return JsonSerializer.Deserialize<Reponse<TRET>>(tmp, AppJson.Options);
        }

        public static byte[] HexToByte(string hex)
        {
            // Uses two hex characters per byte and drops an odd trailing character. For example,
            // "0aff" gives {0x0A, 0xFF} and "abc" gives {0xAB}.
            byte[] dataPacket = new byte[hex.Length >> 1];

            for (int i = 0; i < dataPacket.Length; i++)
            {
                dataPacket[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return dataPacket;
        }


        // data, any string
        public static byte[] ConvertDataToHex(string data)
        {
            byte[] dataPacket = null;
            Reponse<string> ret;
            ret = LocusLibrary.Call<string, string>("convertDataToHex", data);
            // A null Result, as in an error reply, makes the method return null instead of an
            // array.
            if (ret.Result != null)
                dataPacket = LocusLibrary.HexToByte(ret.Result);

            return dataPacket;
        }

    }


    public static class Logger
    {
        public static void writeln(string path, string s)
        {
            // Opens the file in append mode, so each call adds one line and creates the file if it
            // doesn't exist.
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.WriteLine(s);
                sw.Close();
            }
        }
    }



}
