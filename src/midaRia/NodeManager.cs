/*
 * Wraps the native lcnode library with P/Invoke entry points and sends JSON-RPC requests over HTTP
 * to RPC_URL along two separate paths. Game-chain commands go through PostGameChainRPC, which uses
 * a background thread, or RequestGameChainRPC, which runs on the caller's thread. For these,
 * referenceRpcMap counts the calls in flight for each command, and posted replies wait in
 * listRpcResults until ProcessRpcResults runs their callbacks. Raw messages go through PostNodeRPC
 * or internalPostNodeRPC, which number each request and store the reply by that number or in a
 * queue; callers then poll with GetNodeRpcResultList and TakeNodeRpcResult, or with
 * getInternalRpcResult. RPC_MODE gates only the game-chain path, and CloseRpcMode clears it, waits
 * for calls to drain and then drops any queued replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using GalnoZo;
using System.Text.Json.Nodes;
using System.Net;
using System.Threading;
using System.Windows.Media.Media3D;
using System.Windows.Documents;

namespace midaRia
{
    class NodeManager
    {
        /// <summary>
        /// Checked only by the game-chain entry points; PostNodeRPC and internalPostNodeRPC send
        /// whether or not it is set.
        /// </summary>
        public static bool            RPC_MODE  = false;
        /// <summary>
        /// Latches to true in CheckRpcReady; nothing here sets it back to false.
        /// </summary>
        public static bool            RPC_READY = false;
        /// <summary>
        /// Read each time a request is created, so changing it affects only requests started
        /// afterwards.
        /// </summary>
        public static string          RPC_URL   = "http://127.0.0.1:9595";

        // for cosnt value
        private const  string PRC_NAME_VALUE = "Value";


        /// <summary>
        /// CharSet has no effect on byte[] parameters, which are passed to the native side as raw
        /// byte arrays.
        /// </summary>
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void StartNodeWithOptionsJson(byte[] startOptionJson);
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void SynthStartNode(byte[] bootNode, byte[] addrManager,
                                                 byte[] memo, byte[] buildTime,
                                                 byte[] networkID, byte[] dataPath, byte[] chargeUrl);
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void SynthCloseNode();

        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int SynthGetGameData(IntPtr ptr, int sizeBuff);
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern IntPtr SynthSendGameData(IntPtr array, int size);

        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int SynthGetLogs(IntPtr ptr, int sizeBuff);
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int GetHostAccount(IntPtr ptr, int sizeBuff);
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int GetNodeState();
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int GetUpdateCount();
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int GetHostOpenAccount();
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern IntPtr SynthLastError();
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int GetNetworktime(IntPtr ptr, int sizeBuff);
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int GetSecondRemaininglConfirm();

        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int SynthGetGameChat(IntPtr ptr, int sizeBuff);
        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern IntPtr SynthSendGameChat(IntPtr array, int size);





        [DllImport("lcnode.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern int CheckKeystorePassword(byte[] pass);

        public static void SetRpcMode(bool enabled)
        {
            // Only flips the gate; RPC_READY is left as it is.
            RPC_MODE = enabled;
        }

        public static bool CheckRpcReady()
        {
            // Calls the native counter on every check but never clears the flag, so a count of 11
            // makes it true and a later count of 5 still returns true.
            if (GetUpdateCount() > 10)
                RPC_READY = true;
            return RPC_READY;
        }

        public static void CloseRpcMode()
        {
            // Cleared first so that no new game-chain call starts while the in-flight ones drain.
            RPC_MODE = false;

            //if using rpc call, wait to get reply
            // Polls up to 100 times with a 50 ms sleep, so it waits at most about 5 seconds and
            // then goes on even if calls are still running.
            for (int i = 0; i < 100; ++i)
            {
                if (getRpcCalls() == 0)
                    break;
                Thread.Sleep(50);
            }

            //force to clear results in rpc merge process
            rpcResultMutex.WaitOne();
            listRpcResults.Clear();
            rpcResultMutex.ReleaseMutex();
        }

        private class rpcError
        {
            public int    code    { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Shape of a JSON-RPC reply, deserialized with AppJson.Options; only replies whose result
        /// is non-null reach a callback.
        /// </summary>
        private class RPC_Result
        {
            public string           jsonrpc  { get; set; }
            public int              id       { get; set; }
            public JsonObject result   { get; set; }
            public rpcError         error    { get; set; }
        }

        private class rpcParam
        {
            public string Cmd    { get; set; }
            public string Param  { get; set; }
        }

        /// <summary>
        /// The array property cannot be named params in C#, so requestGameChainRPC renames the
        /// serialized key from xxxparams to params. Every request uses method debug_gameChainCmd
        /// and id 10, giving
        /// {"params":[{"Cmd":..,"Param":..}],"jsonrpc":"2.0","method":"debug_gameChainCmd","id":10}.
        /// </summary>
        private class RpcInput
        {
            public rpcParam[] xxxparams { get; set; }
            public string jsonrpc { get; set; } = "2.0";
            public string method  { get; set; } = "debug_gameChainCmd";
            public int    id      { get; set; } = 10;

            public RpcInput(string cmd, string param)
            {
                xxxparams = new rpcParam[1];
                xxxparams[0]      = new rpcParam();
                xxxparams[0].Cmd   = cmd;
                xxxparams[0].Param = param;
            }
        }

        /// <summary>
        /// Carries one call through its worker; recResult picks between queuing the reply for
        /// ProcessRpcResults (true) and calling fnResult directly (false).
        /// </summary>
        private class RequestRPC
        {
            public string cmd;
            public string param;
            public fnRPC_Result fnResult;

            public RPC_Result result;
            public bool recResult;

            public RequestRPC(string _cmd, string _param, fnRPC_Result callback)
            {
                cmd     = _cmd;
                param  = _param;
                fnResult = callback;
            }
        }

        /// <summary>
        /// On success, result is the reply's result object and error is null; on an exception,
        /// result is null and error holds the exception message.
        /// </summary>
        public delegate void fnRPC_Result(JsonObject result, string error);

        
        /// <summary>
        /// rpcMutex guards referenceRpcMap, and rpcResultMutex guards listRpcResults.
        /// </summary>
        static System.Threading.Mutex rpcMutex = new System.Threading.Mutex();
        static System.Threading.Mutex rpcResultMutex = new System.Threading.Mutex();
        /// <summary>
        /// Entries are never removed; a command whose calls have all ended stays in the map with a
        /// count of 0.
        /// </summary>
        static Dictionary<string, int> referenceRpcMap = new Dictionary<string, int>();
        static List<RequestRPC>        listRpcResults = new List<RequestRPC>();


        private static void beginRpcCall(string cmd)
        {
            // beginRpcCall and endRpcCall must pair up; every exit path of requestGameChainRPC
            // calls endRpcCall exactly once after beginRpcCall.
            rpcMutex.WaitOne();
            if (!referenceRpcMap.ContainsKey(cmd))
                referenceRpcMap.Add(cmd, 1);
            else
            referenceRpcMap[cmd]++;
            rpcMutex.ReleaseMutex();
        }

        private static void endRpcCall(string cmd)
        {
            rpcMutex.WaitOne();
            // Depends on beginRpcCall having added the key; an unknown command throws
            // KeyNotFoundException.
            referenceRpcMap[cmd]--;
            rpcMutex.ReleaseMutex();
        }

        private static bool isRpcCall(string cmd)
        {
            int refCount = 0;
            rpcMutex.WaitOne();
            // An unknown command leaves refCount at 0, so the method reports that no call is in
            // flight.
            referenceRpcMap.TryGetValue(cmd, out refCount);
            rpcMutex.ReleaseMutex();

            return (refCount != 0);
        }

        private static int getRpcCalls()
        {
            int rpcCalls = 0;
            rpcMutex.WaitOne();

            // Sums the counts over all commands; for example, {a:2, b:0, c:1} gives 3, which
            // CloseRpcMode waits to see reach 0.
            foreach (KeyValuePair<string, int> e in referenceRpcMap)
            {
                rpcCalls += e.Value;
            }
            rpcMutex.ReleaseMutex();

            return rpcCalls;
        }

        private static void pushRpcResult(RequestRPC reqRpc)
        {
            rpcResultMutex.WaitOne();
            listRpcResults.Add(reqRpc);
            rpcResultMutex.ReleaseMutex();
        }

        /// <summary>
        /// Runs the queued callbacks on the calling thread, always with a null error, and drops
        /// entries that have no callback. It then calls retireNodeRpcResults, so results from the
        /// raw RPC path are pruned only as often as this method is called.
        /// </summary>
        public static void ProcessRpcResults()
        {
            int rpcCalls = getRpcCalls();

            rpcResultMutex.WaitOne();
            foreach (RequestRPC item in listRpcResults)
            {
                if ((item.fnResult != null) && (item.result != null))
                    item.fnResult(item.result.result, null);
            }

            listRpcResults.Clear();
            rpcResultMutex.ReleaseMutex();
            retireNodeRpcResults();
        }

        /// <summary>
        /// Returns false when the mode is off or when noOverLap is set and the same command is
        /// already in flight. Otherwise it starts a thread and returns true before any reply
        /// arrives.
        /// </summary>
        public static bool PostGameChainRPC(string cmd, string param, fnRPC_Result callback, bool noOverLap)
        {
            if (!RPC_MODE)
                return false;

            if (noOverLap && isRpcCall(cmd))
                return false;
            RequestRPC reqRpc = new RequestRPC(cmd, param, callback);
            // Successful replies are queued for ProcessRpcResults, but error paths in
            // requestGameChainRPC call the callback directly on the worker thread.
            reqRpc.recResult = true;
            // Counted before the worker starts, so a second call right after this one sees it.
            beginRpcCall(cmd);
            Thread t = new Thread(requestGameChainRPC);
            t.Start(reqRpc);
            return true;
        }

        /// <summary>
        /// Blocks the caller for the whole HTTP round trip; recResult stays false, so the callback
        /// runs inline before this returns.
        /// </summary>
        public static bool RequestGameChainRPC(string cmd, string param, fnRPC_Result callback, bool noOverLap)
        {
            if (!RPC_MODE)
                return false;

            if (noOverLap && isRpcCall(cmd))
                return false;

            beginRpcCall(cmd);
            requestGameChainRPC(new RequestRPC(cmd, param, callback));
            return true;
        }

        public static string RpcGetResultString(JsonObject obj)
        {
            // Returns null when the object is null, the Value key is missing, or Value is JSON
            // null; for a JSON string it returns the text.
            if (obj == null)
                return null;

            if (!obj.ContainsKey(PRC_NAME_VALUE))
                return null;

            if (obj[PRC_NAME_VALUE] == null)
                return null;

            return obj[PRC_NAME_VALUE].ToString();
        }

        public static int RpcGetResultInt(JsonObject obj)
        {
            // Returns -1 only when Value is absent; a present but unparsable value returns 0,
            // because TryParse overwrites ret. For example, "12" gives 12 and "abc" gives 0.
            int ret = -1;
            if (obj == null)
                return ret;

            if (!obj.ContainsKey(PRC_NAME_VALUE))
                return ret;

            if (obj[PRC_NAME_VALUE] == null)
                return ret;

            int.TryParse(obj[PRC_NAME_VALUE].ToString(), out ret);

            return ret;
        }

        public static bool RpcGetResultBool(JsonObject obj)
        {
            bool ret = false;
            if (obj == null)
                return ret;

            if (!obj.ContainsKey(PRC_NAME_VALUE))
                return ret;

            if (obj[PRC_NAME_VALUE] == null)
                return ret;

            // A JSON true renders as "true", which TryParse accepts; an absent or unparsable value
            // gives false.
            bool.TryParse(obj[PRC_NAME_VALUE].ToString(), out ret);

            return ret;
        }


        private static void requestGameChainRPC(object obj)
        {
            string requestJson;
            RequestRPC reqRpc = (RequestRPC)obj;

            // The callers count the call (beginRpcCall) before this runs, so that isRpcCall sees
            // it for its whole life, including the serialization error path.
            //RPC_INPUT
            RpcInput rpcInput = new RpcInput(reqRpc.cmd, reqRpc.param);
            try
            {
                requestJson = JsonSerializer.Serialize(rpcInput);
                if (requestJson != null)
                {
                    // Gives the params array its wire name; see RpcInput.
                    requestJson = requestJson.Replace("xxxparams", "params");
                }
            }
            catch (Exception ex)
            {
                if (reqRpc.fnResult != null)
                    reqRpc.fnResult(null, ex.Message);
                endRpcCall(reqRpc.cmd);
                return;
            }


            var request = (HttpWebRequest)WebRequest.Create(NodeManager.RPC_URL);

            request.ContentType = "application/json";
            request.MediaType = "application/json";
            request.Accept = "application/json";
            request.Method = "POST";

            try
            {
                using (var sw = new StreamWriter(request.GetRequestStream()))
                {
                    sw.Write(requestJson);
                    sw.Flush();
                    sw.Close();

                    using (var sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                    {
                        string jsonResult = sr.ReadToEnd();
                        RPC_Result result = JsonSerializer.Deserialize<RPC_Result>(jsonResult, AppJson.Options);

                        // A reply that carries only an error, or a null result, falls through to
                        // the final endRpcCall without any callback being run.
                        if (result != null && result.result != null)
                        {
                            reqRpc.result = result;

                            if (reqRpc.recResult)
                            {
                                pushRpcResult(reqRpc);
                            }
                            else
                            {
                                if (reqRpc.fnResult != null)
                                    reqRpc.fnResult(result.result, null);
                            }

                            endRpcCall(reqRpc.cmd);
                            return;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Network, HTTP-status and JSON failures all reach the callback here, on the
                // worker thread, whatever recResult is.
                if (reqRpc.fnResult != null)
                    reqRpc.fnResult(null, ex.Message);

                endRpcCall(reqRpc.cmd);
                return;
            }


            endRpcCall(reqRpc.cmd);
        }

        /// <summary>
        /// Sequence numbers starting at 0; each raw request's number is returned to the caller as
        /// its handle for fetching the result.
        /// </summary>
        static private int NodeRpcIndex = 0;
        static Mutex NodeRpcMutex = new Mutex();
        /// <summary>
        /// nodeRpcResults holds PostNodeRPC replies by index until they are taken or retired, and
        /// internalNodeRpcResults holds internalPostNodeRPC replies in arrival order.
        /// </summary>
        static Dictionary<int, NodeRpc_result> nodeRpcResults = new Dictionary<int, NodeRpc_result>();
        static Queue<NodeRpc_result> internalNodeRpcResults = new Queue<NodeRpc_result>();
        static private DateTime lastRetireTime = DateTime.Now;

        public class NodeRpc_result
        {
            public int index;
            public string result;
            public string error;
            /// <summary>
            /// Set when the result is created and set again when it is stored; retireNodeRpcResults
            /// measures age from this value.
            /// </summary>
            public DateTime time;
            public fnNodeRpcResult fnResult;
            public NodeRpc_result(NodeRpc_request req)
            {
                index = req.index;
                time = DateTime.Now;
                fnResult = req.fnResult;
            }
        }

        public class NodeRpc_request
        {
            public int index;
            public string message;

            public fnNodeRpcResult fnResult;

            public NodeRpc_request(int _index, string _message)
            {
                index = _index;
                message = _message;
                fnResult = null;
            }

            public NodeRpc_request(int _index, string _message, fnNodeRpcResult result)
            {
                index = _index;
                message = _message;
                fnResult = result;
            }
        }

        /// <summary>
        /// CallNodeRPC passes the full reply text with a null error on success, or a null result
        /// with a JSON-RPC error document on failure.
        /// </summary>
        public delegate void fnNodeRpcResult(NodeRpc_request rpc_request, string result, string error);

        public static int PostNodeRPC(string message)
        {
            // The reply is stored in nodeRpcResults under the returned index.
            NodeRpc_request rpcRequest = new NodeRpc_request(NodeRpcIndex++, message, pushNodeRpcResult);

            Thread t = new Thread(CallNodeRPC);
            t.Start(rpcRequest);
            return rpcRequest.index;
        }

        public static int internalPostNodeRPC(string message)
        {
            // Replies go to the internal queue, which retireNodeRpcResults never prunes.
            NodeRpc_request rpcRequest = new NodeRpc_request(NodeRpcIndex++, message, insertInternalNodeRpcResultQueue);

            Thread t = new Thread(CallNodeRPC);
            t.Start(rpcRequest);
            return rpcRequest.index;
        }

        private static void insertInternalNodeRpcResultQueue(NodeRpc_request rpc_request, string result, string error)
        {
            NodeRpcMutex.WaitOne();

            NodeRpc_result noderesult = new NodeRpc_result(rpc_request);
            noderesult.result = result;
            noderesult.error = error;
            noderesult.time = DateTime.Now;

            internalNodeRpcResults.Enqueue(noderesult);

            NodeRpcMutex.ReleaseMutex();
        }

        public static bool getInternalRpcResult(out List<NodeRpc_result> results)
        {
            // results is never null; the return value is false when nothing was queued. The whole
            // queue is drained under a single lock hold.
            results = new List<NodeRpc_result>();
            NodeRpcMutex.WaitOne();

            while(internalNodeRpcResults.Count > 0)
            {
                NodeRpc_result result = internalNodeRpcResults.Dequeue();
                results.Add(result);
            }
            

            NodeRpcMutex.ReleaseMutex();

            return (results.Count > 0);
        }

        private static void pushNodeRpcResult(NodeRpc_request rpc_request, string result, string error)
        {
            NodeRpcMutex.WaitOne();

            NodeRpc_result noderesult = new NodeRpc_result(rpc_request);
            noderesult.result = result;
            noderesult.error = error;
            noderesult.time = DateTime.Now;
            // Dictionary.Add throws if the same index is stored twice.
            nodeRpcResults.Add(noderesult.index, noderesult);

            NodeRpcMutex.ReleaseMutex();
        }

        /// <summary>
        /// Takes a snapshot of the indices under the lock and returns null rather than an empty
        /// array.
        /// </summary>
        private static int[] getNodeRpcResultList()
        {
            List<int> resultIndexList = new List<int>();
            NodeRpcMutex.WaitOne();

            foreach(KeyValuePair<int, NodeRpc_result> e in nodeRpcResults)
            {
                resultIndexList.Add(e.Key);
            }

            NodeRpcMutex.ReleaseMutex();

            if (resultIndexList.Count == 0)
                return null;

            return resultIndexList.ToArray();
        }

        private static NodeRpc_result getNodeRpcResult(int index)
        {
            NodeRpc_result pResult = null;
            NodeRpcMutex.WaitOne();

            // Looks a result up without removing it.
            nodeRpcResults.TryGetValue(index, out pResult);

            NodeRpcMutex.ReleaseMutex();

            return pResult;
        }

        private static NodeRpc_result takeNodeRpcResult(int index)
        {
            NodeRpc_result pResult = null;
            NodeRpcMutex.WaitOne();

            if (nodeRpcResults.TryGetValue(index, out pResult))
                nodeRpcResults.Remove(index);

            NodeRpcMutex.ReleaseMutex();

            return pResult;
        }

        public static string GetNodeRpcResultListToJson()
        {
            int[] list = getNodeRpcResultList();
            if (list == null || list.Length == 0)
                return null;

            // For example, indices 3 and 7 serialize to [3,7].
            return JsonSerializer.Serialize(list);
        }

        public static byte[] GetNodeRpcResultList()
        {
            int[] list = getNodeRpcResultList();
            if (list == null || list.Length == 0)
                return null;

            // Four bytes per index in little-endian order; for example, index 258 becomes 02 01 00
            // 00.
            byte[] data = new byte[list.Length * 4];

            int i = 0;
            foreach (int e in list)
            {
                data[i++] = (byte)((e >> 0) & 0xff);
                data[i++] = (byte)((e >> 8) & 0xff);
                data[i++] = (byte)((e >> 16) & 0xff);
                data[i++] = (byte)((e >> 24) & 0xff);
            }

            return data;
        }

        public static string TakeNodeRpcResult(int index)
        {
            NodeRpc_result pResult = takeNodeRpcResult(index);
            if (pResult == null)
                return null;

            // Returns the error document when only an error exists, and null for an index that is
            // unknown, already taken or retired.
            if (pResult.result == null && pResult.error != null)
                return pResult.error;

            return pResult.result;
        }

        private static int retireNodeRpcResults()
        {
            DateTime currTime = DateTime.Now;
            var span = currTime - lastRetireTime;

            // A scan starts only after at least 180 seconds have passed since lastRetireTime.
            if (span.TotalSeconds < nodeRpcResultRetireTime)
                return 0;

            List<int> removeList = new List<int>();

            NodeRpcMutex.WaitOne();
            foreach (var pair in nodeRpcResults)
            {
                // Results older than 180 seconds are removed; a result stored at 0 s is dropped by
                // a scan at 200 s. Keys are collected first and then removed under the same lock
                // hold.
                span = currTime - pair.Value.time;
                if (span.TotalSeconds > nodeRpcResultRetireTime)
                    removeList.Add(pair.Key);
            }

            foreach (var removeKey in removeList)
            {
                nodeRpcResults.Remove(removeKey);
            }
            NodeRpcMutex.ReleaseMutex();
            return removeList.Count;
        }

        private const float nodeRpcResultRetireTime = 180; //seconds

        private static void CallNodeRPC(object obj)
        {
            NodeRpc_request rpcRequest = (NodeRpc_request)obj;
            // ContentLength uses the UTF-8 byte count, which matches StreamWriter's default UTF-8
            // encoding without a BOM.
            var buff = System.Text.Encoding.UTF8.GetBytes(rpcRequest.message);

            var request = (HttpWebRequest)WebRequest.Create(RPC_URL);

            request.ContentType = "application/json";
            request.Accept = "*/*";
            request.Method = "POST";
            request.KeepAlive = true;
            request.ContentLength = buff.Length;

            // The request's own id is echoed back in error replies that are built here. The
            // default is 10; a non-integer id makes TryGetValue set nId to 0, and a message that
            // is not JSON, or whose id is not a value, gets its error with id 10.
            int nId = 10;
            try
            {
                JsonNode rootObject = JsonNode.Parse(rpcRequest.message);
                if (rootObject != null)
                {
                    JsonNode idObject = rootObject["id"];
                    if (idObject != null)
                        idObject.AsValue().TryGetValue<int>(out nId);
                }

                using (var sw = new StreamWriter(request.GetRequestStream()))
                {
                    sw.Write(rpcRequest.message);
                    sw.Flush();
                    sw.Close();

                    using (var sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                    {
                        string jsonResult = sr.ReadToEnd();
                        // A reply body of "null" parses to null and yields a -32700 error, while
                        // malformed JSON throws and yields -32000.
                        JsonNode parsedResult = JsonNode.Parse(jsonResult);

                        if (parsedResult != null)
                        {
                            // Passes the full reply text, including any JSON-RPC error object the
                            // node sent.
                            rpcRequest.fnResult(rpcRequest, jsonResult, null);
                        }
                        else
                        {
                            pushNodeRpcErrorResult(rpcRequest, nId, -32700, jsonResult);
                        }


                        
                        sr.Close();
                    }
                }
            }
            catch (System.Exception e)
            {
                // Also catches the WebException that GetResponse throws for HTTP error
                // statuses.
                pushNodeRpcErrorResult(rpcRequest, nId, -32000, e.Message);
            }
        }

        private static void pushNodeRpcErrorResult(NodeRpc_request rpcRequest, int id, int code, string message)
        {
            string strJsonRPC = "2.0";

            // id 값은 원래 요청의 id 값을 사용해야 합니다.
            JsonNode Obj = new JsonObject
            {
                ["jsonrpc"] = strJsonRPC,
                ["id"] = id,
                ["error"] = new JsonObject
                {
                    ["code"] = code,
                    ["message"] = message
                }
            };

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            // Sent as the error argument with a null result, so TakeNodeRpcResult returns this
            // document.
            rpcRequest.fnResult(rpcRequest, null, Obj.ToJsonString(options));
        }
    }
}
