/*
 * Builds JSON-RPC 2.0 requests for the embedded node, posts them, and later routes each reply back
 * to the caller that asked for it. Each public query takes a fresh numeric id, stores a handler
 * for that id in m_calls and then posts the request. process() has to be polled to drain replies,
 * parse each envelope, and run and discard the handler with the matching id. Every handler answers
 * through one callback shape: the typed result with code 0 and an empty message, or null with an
 * error code and message. Settings read at construction can turn on a tab-separated traffic log,
 * and a separate context drains queued subscription notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

using GalnoZo;

namespace GalnoZo
{
    /// <summary>
    /// Holds the pending-request table and the id counter, which both the query methods and
    /// process() use, so requests and their replies must go through the same instance.
    /// </summary>
    class LocusRpc
    {
        enum LogType
        {
            Send,
            Recv
        };
        class JsonRpcError
        {
            public int code { get; set; }
            public string? message { get; set; }
        }
        class RpcResult
        {
            public string? jsonrpc { get; set; }
            public int id { get; set; }
            public JsonObject? result { get; set; }
            public JsonRpcError? error { get; set; }
        }

        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently created LocusRpc and
        /// stays null until one is built.
        /// </summary>
        public static LocusRpc instance = null!;
        const string m_rpclogfile = "locus_rpc.txt";
        /// <summary>
        /// Bit flags; only WRITE_LOG is tested, and every writelog overload writes nothing unless
        /// that bit is set.
        /// </summary>
        int m_rpcOptions;
        const int WRITE_LOG = 1;
        //サーバーから帰ってきたデータに紐づくId
        int m_requestObjectId;
        /// <summary>
        /// Maps a request id to the handler that turns its reply into the caller's callback. The id
        /// counter starts at 0 and is post-incremented, so the first query is 0 and the next is 1.
        /// An entry lives from posting until process() delivers the reply with that id, and
        /// Dictionary.Add throws if the id is still pending.
        /// </summary>
        Dictionary<int, Action<RpcResult>> m_calls = new Dictionary<int, Action<RpcResult>>();

        public LocusRpc()
        {
            instance = this;
            // Deleting the log here means locus_rpc.txt only ever holds traffic from the current
            // run.
            FileInfo fileInfo = new FileInfo(m_rpclogfile);
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }

            // When the options file has account or requestTxType lines, BrisatroSubscribe.instance is
            // used while this runs, so that instance has to exist before a LocusRpc is
            // constructed.
            loadSubscribeOption();
        }

        /// <summary>
        /// Reads key=value lines from subscribeOptions.txt in the working directory; if the file is
        /// missing, every setting keeps its default.
        /// </summary>
        private void loadSubscribeOption()
        {
            var optionfile = "subscribeOptions.txt";
            if (new FileInfo(optionfile).Exists == false)
            {
                return;
            }

            using (StreamReader sr = new StreamReader(optionfile))
            {
                // Peek returning 0 or more means a character remains, so ReadLine below returns a
                // line and not null.
                while (sr.Peek() >= 0)
                {
                    string line = sr.ReadLine();
                    // Splits at the first '=' only, so "account=a=b" gives category "account" and
                    // parameter "a=b". Lines without '=' are skipped. Keys are compared exactly,
                    // with no trimming or case folding, so "log = 1" matches nothing, and unknown
                    // keys are ignored.
                    int equalPos = line.IndexOf('=');
                    if (equalPos == -1)
                    {
                        continue;
                    }

                    string category = line.Substring(0, equalPos);
                    string parameter = line.Substring(equalPos + 1);
                    if (category == "account")
                    {
                        BrisatroSubscribe.instance.SetSAAccount(parameter);
                    }
                    else if (category == "log")
                    {
                        int logstyle;
                        // Only the exact value 1 turns logging on; "log=0" or a non-number leaves
                        // the flags as they are, and nothing here clears the bit.
                        if (int.TryParse(parameter, out logstyle) && logstyle == 1)
                        {
                            m_rpcOptions |= WRITE_LOG;
                        }
                    }
                    else if (category == "requestTxType")
                    {
                        int requestTxType;
                        // Only 0 and 1 pass this check before the cast, so "requestTxType=2" or
                        // "-1" is ignored rather than cast to an out-of-range enum value.
                        if (int.TryParse(parameter, out requestTxType) && requestTxType >= 0 && requestTxType < 2)
                        {
                            BrisatroSubscribe.instance.SetRequestOldTxType((RequestOldTxType)requestTxType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns logging on after construction; the file is not deleted again, so new lines follow
        /// whatever this run has already written.
        /// </summary>
        public void SetWriteLog()
        {
            m_rpcOptions |= WRITE_LOG;
        }

        /// <summary>
        /// Converts JSON number tokens to BigInteger and back, so integers wider than long survive
        /// a round trip.
        /// </summary>
        public class BigIntegerConverter
        : System.Text.Json.Serialization.JsonConverter<System.Numerics.BigInteger>
{
            public override System.Numerics.BigInteger Read(
                ref System.Text.Json.Utf8JsonReader reader,
                        Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
            {
                // A quoted number such as "123" is a String token and is rejected here with
                // JsonException.
                if (reader.TokenType != System.Text.Json.JsonTokenType.Number)
                {
                    throw new System.Text.Json.JsonException(
                        $"Found token {reader.TokenType} " +
                        $"but expected token {System.Text.Json.JsonTokenType.Number}");
                }

                using System.Text.Json.JsonDocument document =
                    System.Text.Json.JsonDocument.ParseValue(ref reader);
                System.Text.Json.JsonElement root = document.RootElement;
                // Parsing the raw token text keeps every digit, so 123456789012345678901234567890
                // is read exactly. BigInteger.Parse with the default integer style throws
                // FormatException for a token such as 1.5 or 1e3.
                return System.Numerics.BigInteger.Parse(root.GetRawText(),
                    System.Globalization.NumberFormatInfo.InvariantInfo);

            }
            public override void Write(
                System.Text.Json.Utf8JsonWriter writer,
                System.Numerics.BigInteger value, System.Text.Json.JsonSerializerOptions options)
            {
                // Writes the digits unquoted, as 42 rather than "42", which is the form Read
                // accepts. Input validation is left on, so the writer checks that the text is a
                // valid JSON value.
                writer.WriteRawValue(value.ToString(
                    System.Globalization.NumberFormatInfo.InvariantInfo),
                                     skipInputValidation: false);
            }
        }

        // locusサーバーに直接POSTしたい物はここには登録しない
        public int CallExternal(string message)
        {
            // Unlike CallInternal, this neither logs nor registers a handler, so process() never
            // routes a reply to a callback for it; the int from PostNodeRPC is returned unchanged.
            return midaRia.NodeManager.PostNodeRPC(message);
        }

        // このサーバー内にPOSTする
        // 返信をExcuteCallで待つ
        void CallInternal(int id, string message)
        {
            // Logged before posting, so the Send line always comes before any Recv line with the
            // same id. Callers add their handler to m_calls before calling this.
            writelog(LogType.Send, id, message);

            midaRia.NodeManager.internalPostNodeRPC(message);
        }

        /// <summary>
        /// Must be called repeatedly for any query callback to fire, because replies are only read
        /// and dispatched here.
        /// </summary>
        public void process()
        {
            List<midaRia.NodeManager.NodeRpc_result> result_datas;
            // Returns at once when getInternalRpcResult reports nothing to hand over.
            if (!midaRia.NodeManager.getInternalRpcResult(out result_datas))
            {
                return;
            }
            // Replies are handled in the order given, and each callback runs synchronously inside
            // this call.
            for (int i = 0; i < result_datas.Count; i++)
            {
                excuteCall(result_datas[i]);
            }
            // Empties the batch list once every reply in it has been dispatched.
            result_datas.Clear();
        }
        void excuteCall(midaRia.NodeManager.NodeRpc_result result)
        {
            // Any exception from parsing or from the handler is caught below and dropped, so one
            // bad reply does not stop the rest of the batch from being handled.
            try
            {
                RpcResult event_data = null;

                // A reply carries its JSON either in result or, when that is null or empty, in
                // error. Both are parsed as the same envelope, with the id plus result or error.
                string event_str = result.result;
                if (event_str == null || event_str == string.Empty)
                {
                    event_str = result.error;
                }

                event_data = JsonSerializer.Deserialize<RpcResult>(event_str, AppJson.Options);
                // Both parts are passed to the log; the overloads skip a null part, so a reply
                // yields one Recv line for whichever part is present.
                writelog(LogType.Recv, event_data.id, event_data.result);
                writelog(LogType.Recv, event_data.id, event_data.error);

                // A reply whose id has no pending handler is ignored.
                if (m_calls.ContainsKey(event_data.id))
                {
                    // The handler runs before its entry is removed, and each id is delivered at
                    // most once.
                    m_calls[event_data.id](event_data);
                    m_calls.Remove(event_data.id);
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Free-form log line: the local timestamp from DateTime.Now, a tab, then the message.
        /// </summary>
        public void writelog(string msg)
        {

            if ((m_rpcOptions & WRITE_LOG) == WRITE_LOG)
            {
                Logger.writeln(m_rpclogfile, string.Format("{0}\t{1}", DateTime.Now.ToString(), msg));
            }
        }
        void writelog(LogType type, int id, string msg)
        {

            if ((m_rpcOptions & WRITE_LOG) == WRITE_LOG)
            {
                // Example line: "<local time>\tid:3\ttype:Send\t{...request json...}"; the type is
                // the enum name, Send or Recv.
                Logger.writeln(m_rpclogfile, string.Format("{0}\tid:{1}\ttype:{2}\t{3}", DateTime.Now.ToString(), id, type.ToString(), msg));
            }
        }
        void writelog(LogType type, int id, JsonObject jsonObject)
        {
            if ((m_rpcOptions & WRITE_LOG) == WRITE_LOG)
            {
                // The null check sits inside the flag test, so a missing result part costs nothing
                // and writes no line.
                if (jsonObject == null) return;
                string p = jsonObject.ToJsonString(AppJson.Options);
                writelog(type, id, p);
            }
        }
        void writelog(LogType type, int id, JsonRpcError? err)
        {
            if ((m_rpcOptions & WRITE_LOG) == WRITE_LOG)
            {
                if (err == null)
                    return;
                // Formats an error part as "errcode:<code>\tmessage:<message>"; a null message
                // leaves that field empty.
                string m = string.Format("errcode:{0}\tmessage:{1}", err.code, err.message);
                writelog(type, id, m);
            }
        }

        /// <summary>
        /// Wraps a method name and a positional params array in a JSON-RPC 2.0 envelope. For
        /// example, GetTx("abc", 5) with id 7 gives
        /// {"jsonrpc":"2.0","method":"locus_getTx","params":[{"account":"abc","height":5}],"id":7}.
        /// </summary>
        JsonObject createRequestObject(int id, string method, JsonArray parameters)
        {
            JsonObject requestObject = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = method,
                ["params"] = parameters,
                ["id"] = id
            };
            return requestObject;
        }


        /// <summary>
        /// Filled from the reply's result object with AppJson.Options.
        /// </summary>
        public class AccountDetail
        {
            public string? Identity { get; set; }
            public string? Representative { get; set; }
            public string? Balance { get; set; }
            public string? UnactBalance { get; set; }
            public BigInteger LockBalance { get; set; }
            public ulong Grant { get; set; }
            public string? PublicKey { get; set; }
            public int TxChainHeight { get; set; }
            public string? TxLink { get; set; }
            public bool FromNoAlive { get; set; }
        }
        /// <summary>
        /// Asks for one account's details. onResult gets the details with 0 and an empty message,
        /// the node's error code and message, or null with -32000 and the exception text when the
        /// result cannot be read as AccountDetail.
        /// </summary>
        public void GetAccountDetail(string account, Action<AccountDetail?, int, string?> onResult)
        {
            int id = m_requestObjectId++;

            JsonArray requestParams = new JsonArray();
            JsonObject requestObject_server = new JsonObject();
            // Arguments travel as a single object inside the params array rather than as separate
            // positional values.
            requestObject_server["account"] = account;
            requestParams.Add(requestObject_server);

            JsonObject requestObject = createRequestObject(id, "locus_getAccountDetail", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    // The result is checked first, so a reply carrying both takes the success
                    // path. A reply with neither never calls onResult, although its handler is
                    // still removed.
                    if (rpcResult.result != null)
                    {
                        AccountDetail result = rpcResult.result.Deserialize<AccountDetail>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    // -32000 is the fixed code for any local failure, such as a result field that
                    // does not fit its property type.
                    onResult(null, -32000, e.Message);
                }
            });

            // Registered before posting so the handler is in place when process() drains the
            // reply.
            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }


        public class GenesisAccount
        {
            public string? Genesis { get; set; }
        }
        /// <summary>
        /// Takes no arguments, so the request is sent with "params":[]; results and errors reach
        /// onResult exactly as in GetAccountDetail.
        /// </summary>
        public void GetGenesisAccount(Action<GenesisAccount?, int, string?> onResult)
        {
            int id = m_requestObjectId++;

            JsonArray requestParams = new JsonArray();

            JsonObject requestObject = createRequestObject(id, "locus_getGenesisAccount", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    if (rpcResult.result != null)
                    {
                        GenesisAccount result = rpcResult.result.Deserialize<GenesisAccount>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }


        public class LocusTx
        {
            /// <summary>
            /// Kept as a raw JsonElement, so the caller decides how to read the transaction's
            /// fields.
            /// </summary>
            public JsonElement Tx { get; set; }
        }
        /// <summary>
        /// Requests the transaction at the given height of an account; addr is sent under the key
        /// "account".
        /// </summary>
        public void GetTx(string addr, int height, Action<LocusTx?, int, string?> onResult)
        {
            int id = m_requestObjectId++;

            JsonArray requestParams = new JsonArray();
            JsonObject requestObject_server = new JsonObject();
            requestObject_server["account"] = addr;
            requestObject_server["height"] = height;
            requestParams.Add(requestObject_server);

            JsonObject requestObject = createRequestObject(id, "locus_getTx", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    if (rpcResult.result != null)
                    {
                        LocusTx result = rpcResult.result.Deserialize<LocusTx>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }

        /// <summary>
        /// A smaller status record than GetNodeStatusResult, filled from
        /// locus_getConciseNodeStatus.
        /// </summary>
        public class ConciseNodeStatus
        {
            public string? NodeID { get; set; }
            public string? Host { get; set; }
            public bool Reliable { get; set; }
            public int Round { get; set; }
            public int Epoch { get; set; }
            public int ShardID { get; set; }
            public int NetworkID { get; set; }
            public string? TotalHeight { get; set; }
            public int IntraPeerCount { get; set; }
            public int InterPeerCount { get; set; }
            public string? SyncState { get; set; }
            public string? DetailState { get; set; }
            public string? BuildTime { get; set; }
            public int RsNextRound { get; set; }
            public int WrsNextRound { get; set; }

        };
        public void GetConciseNodeStatus(Action<ConciseNodeStatus?, int, string?> onResult)
        {
            int id = m_requestObjectId++;
            JsonArray requestParams = new JsonArray();

            JsonObject requestObject = createRequestObject(id, "locus_getConciseNodeStatus", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    if (rpcResult.result != null)
                    {
                        ConciseNodeStatus result = rpcResult.result.Deserialize<ConciseNodeStatus>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }

        /// <summary>
        /// Most round and height counters are UInt32, so a negative value in the reply makes
        /// deserialization throw, and the caller then gets -32000.
        /// </summary>
        public class GetNodeStatusResult
        {
            public string? NodeID { get; set; }
            public long BaseTime { get; set; }
            public string? Host { get; set; }
            public bool Reliable { get; set; }
            public UInt32 RoundTime { get; set; }
            public UInt32 RoundCycle { get; set; }
            public UInt32 PrunedRound { get; set; }
            public UInt32 Round { get; set; }
            public UInt32 Epoch { get; set; }
            public UInt32 CRound { get; set; }
            public UInt32 CEpoch { get; set; }
            public int ShardID { get; set; }
            public int HomeShardID { get; set; }
            public int TotalShard { get; set; }
            public int NetworkID { get; set; }
            public string? TotalHeight { get; set; }
            public string? CTotalHeight { get; set; }
            public int IntraPeerCount { get; set; }
            public int  InterPeerCount { get; set; }
            public string? SyncState { get; set; }
            public string? DetailState { get; set; }
            public string? PresyncState { get; set; }
            public string? BuildTime { get; set; }
            public string? AvgTxTime { get; set; }
            public UInt32 RsNextRound { get; set; }
            public UInt32 CrsNextRound { get; set; }
            public UInt32 CrsHeight { get; set; }
            public UInt32 WrsNextRound { get; set; }
            public UInt32 WrsHeight { get; set; }
        }
        /// <summary>
        /// Same contract as GetConciseNodeStatus, but it returns the fuller status record.
        /// </summary>
        public void LocusGetNodeStatus(Action<GetNodeStatusResult?, int, string?> onResult)
        {
            int id = m_requestObjectId++;
            JsonArray requestParams = new JsonArray();

            JsonObject requestObject = createRequestObject(id, "locus_getNodeStatus", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    if (rpcResult.result != null)
                    {
                        GetNodeStatusResult result = rpcResult.result.Deserialize<GetNodeStatusResult>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }

        public class LocusTxs
        {
            /// <summary>
            /// Each transaction stays raw JSON; if the reply omits Txs, the array is left null.
            /// </summary>
            public JsonElement[] Txs { get; set; }
        }
        /// <summary>
        /// height and count are forwarded unchanged, with no range check here, so zero or negative
        /// values reach the node as given.
        /// </summary>
        public void GetAccountHistory(string account, int height, int count, Action<LocusTxs?, int, string?> onResult)
        {
            int id = m_requestObjectId++;

            JsonArray requestParams = new JsonArray();
            JsonObject requestObject_server = new JsonObject();
            requestObject_server["account"] = account;
            requestObject_server["height"] = height;
            requestObject_server["count"] = count;
            requestParams.Add(requestObject_server);

            JsonObject requestObject = createRequestObject(id, "locus_getAccountHistory", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    if (rpcResult.result != null)
                    {
                        LocusTxs result = rpcResult.result.Deserialize<LocusTxs>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }

        public class LocusInActivateTx
        {
            public string Sender { get; set; }
            public int Index { get; set; }
            /// <summary>
            /// The transaction body stays raw, next to the sender and index it was listed with.
            /// </summary>
            public JsonElement Tx { get; set; }
        }
        public class LocusInActivateTxList
        {
            /// <summary>
            /// Five separate lists from one reply; any list the reply omits stays null, so callers
            /// check each before iterating.
            /// </summary>
            public LocusInActivateTx[] TimeoutTxs { get; set; }
            public LocusInActivateTx[] Txs { get; set; }
            public LocusInActivateTx[] UnconfirmedTxs { get; set; }
            public LocusInActivateTx[] PendingTxs { get; set; }
            public LocusInActivateTx[] ConflictedTxs { get; set; }
        }
        public void GetInActivateTxList(string account, Action<LocusInActivateTxList?, int, string?> onResult)
        {
            int id = m_requestObjectId++;

            JsonArray requestParams = new JsonArray();
            JsonObject requestObject_server = new JsonObject();
            // The argument key is written as "Account", with the capital letter, exactly as
            // spelled here.
            requestObject_server["Account"] = account;
            requestParams.Add(requestObject_server);

            JsonObject requestObject = createRequestObject(id, "locus_getInactiveTxList", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    if (rpcResult.result != null)
                    {
                        LocusInActivateTxList result = rpcResult.result.Deserialize<LocusInActivateTxList>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }


        /// <summary>
        /// Has no properties, so a successful deserialization only confirms that the call
        /// succeeded.
        /// </summary>
        public class LocusSubscribeAddressResult
        {
        }
        public void SubscribeAddress(string published, bool add, Action<LocusSubscribeAddressResult?, int, string?> onResult)
        {
            int id = m_requestObjectId++;

            JsonArray requestParams = new JsonArray();
            JsonObject requestObject_server = new JsonObject();
            requestObject_server["published"] = published;
            requestObject_server["add"] = add;
            requestParams.Add(requestObject_server);

            JsonObject requestObject = createRequestObject(id, "locus_subscribeAddress", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    // Unlike the other queries, the error is checked first, and a null result
                    // still counts as success with code 0. Every reply that reaches this handler
                    // therefore calls onResult exactly once.
                    if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                        return;
                    }

                    if (rpcResult.result == null)
                    {
                        onResult(null, 0, string.Empty);
                    }
                    else
                    {
                        LocusSubscribeAddressResult? result = rpcResult.result.Deserialize<LocusSubscribeAddressResult>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }



        public class LocusFindDuplicateSubscriberResult
        {
            /// <summary>
            /// False when the reply leaves the field out, since bool defaults to false.
            /// </summary>
            public bool Exist { get; set; }
        }
        /// <summary>
        /// Sends only the published value and reports whether the node already knows a subscriber
        /// for it.
        /// </summary>
        public void FindDuplicateSubscriber(string published, Action<LocusFindDuplicateSubscriberResult?, int, string?> onResult)
        {
            int id = m_requestObjectId++;

            JsonArray requestParams = new JsonArray();
            JsonObject requestObject_server = new JsonObject();
            requestObject_server["published"] = published;
            requestParams.Add(requestObject_server);

            JsonObject requestObject = createRequestObject(id, "locus_findDuplicateSubscriber", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    if (rpcResult.result != null)
                    {
                        LocusFindDuplicateSubscriberResult result = rpcResult.result.Deserialize<LocusFindDuplicateSubscriberResult>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }



        public class GetGuestInfoResult
        {
            /// <summary>
            /// Left null when the reply has no Accounts field.
            /// </summary>
            public string[] Accounts { get; set; }
        }
        /// <summary>
        /// Takes no arguments and follows the same result and error order as the other
        /// parameterless queries.
        /// </summary>
        public void debug_getGuestsInfo(Action<GetGuestInfoResult?, int, string?> onResult)
        {
            int id = m_requestObjectId++;

            JsonArray requestParams = new JsonArray();

            JsonObject requestObject = createRequestObject(id, "debug_getGuestsInfo", requestParams);

            Action<RpcResult> call = new Action<RpcResult>((rpcResult) =>
            {
                try
                {
                    if (rpcResult.result != null)
                    {
                        GetGuestInfoResult result = rpcResult.result.Deserialize<GetGuestInfoResult>(AppJson.Options);
                        onResult(result, 0, string.Empty);
                    }
                    else if (rpcResult.error != null)
                    {
                        onResult(null, rpcResult.error.code, rpcResult.error.message);
                    }
                }
                catch (Exception e)
                {
                    onResult(null, -32000, e.Message);
                }
            });

            m_calls.Add(id, call);
            CallInternal(id, requestObject.ToString());
        }

        // 売買実験用のデータをデコードする
        void Test_DecodeTxActivateDataSA()
        {
            string header = "game";
            string encodedMsg = "Z2FtZT2QW2sCMRSE6V/Jk1ITTm57yZu63bqVgtTa6lIocU2L6F7YjbZL6X9votC3GWa+OXBuflBR7wxSaL5K0QjtGydpKAmlnERABFMBjYC6qNSFywTgKMFyiqcUhwm+Cy+JpwZsOD5a01ba7s+GERhs+/e5rio9JIeP8q26Nm3fuHPg9fepMy1SbISao+69RNZ01h9r67p0lnFvusaYHVLCKautox3Rnba6/bwM/S+eLxOUCIi0w3RR1KfK+pnlRKyDJecvj5nM80UyecjT2TLZZNn9ZrVZP6UL8TqerWXmMLsv/T8YMIEhwJQ/U6kYV5SRQMRSQHgLsQJw1crYr7o9XAkGXMQijuXvHw";

            if (encodedMsg.Length % 4 != 0)
            {
                encodedMsg += new string('=', 4 - (encodedMsg.Length % 4));
            }

            byte[] decodedFromBase64Bin = System.Convert.FromBase64String(encodedMsg);
            if (header.Length > decodedFromBase64Bin.Length)
            {
                return;
            }

            string headerFromDataBin = System.Text.Encoding.UTF8.GetString(decodedFromBase64Bin, 0, header.Length);
            if (header != headerFromDataBin)
            {
                return;
            }

            byte[] txPacketData = new byte[decodedFromBase64Bin.Length - header.Length];
            System.Array.Copy(decodedFromBase64Bin, header.Length, txPacketData, 0, txPacketData.Length);

            byte[] decodedTx = midaRia.GameManager.DecodeTxPacket(txPacketData);

            if (decodedTx[0] == 0)
            {
                string decodedStrFromBin = System.Text.Encoding.UTF8.GetString(decodedTx, 1, decodedTx.Length - 1);
            }
            else
            {
                string decodedStrFromBin = System.Text.Encoding.UTF8.GetString(decodedTx, 1, decodedTx.Length - 1);
            }

        }


    }
    /// <summary>
    /// Plain carrier for one subscription notification; cbtType starts as CBT_None until a reader
    /// fills it.
    /// </summary>
    public class LocusSubscribeCallBackData
    {
        public byte cbtType = JalveDor.SubscribeCallBackType.CBT_None;
        public string account;
        public int height;
        public byte[] txHash;
        public byte[] txData;
    };

    public partial class LocusSubscribeDataStream
    {
        /// <summary>
        /// Passes straight through to ReadSubscirbeTxData with the same pointer, so messages and
        /// transaction notifications are read the same way.
        /// </summary>
        public int ReadSubscirbeMsg(out LocusSubscribeCallBackData outData, System.IntPtr ptr)
        {
            return ReadSubscirbeTxData(out outData, ptr);
        }
    };

    /// <summary>
    /// Satisfies ILocusSubscribeContext with no data: both getters always hand back a new empty
    /// list, and the poll methods do nothing.
    /// </summary>
    public class GalnoZoRpcSubscribeContext : ILocusSubscribeContext
    {
        public void PollSubscribeTxData()
        {
        }
        public void GetPollSubscribeTxData(out List<LocusSubscribeCallBackData> outLocusSubscribeCallbackDatas)
        {
            outLocusSubscribeCallbackDatas = new List<LocusSubscribeCallBackData>();
        }
        public void PollSubsribeMsg()
        {
        }
        public void GetPollSubscirbeMsg(out List<LocusSubscribeCallBackData> outLocusSubscribeCallbackDatas)
        {
            outLocusSubscribeCallbackDatas = new List<LocusSubscribeCallBackData>();
        }
    }


    public partial class LocusDllSubscribeContext : ILocusSubscribeContext
    {
        /// <summary>
        /// Drains the transaction queue oldest first into a new list. An item is returned by
        /// exactly one call, and an empty queue gives an empty list, never null.
        /// </summary>
        public void GetPollSubscribeTxData(out List<LocusSubscribeCallBackData> outLocusSubscribeCallbackDatas)
        {
            outLocusSubscribeCallbackDatas = new List<LocusSubscribeCallBackData>();
            while (m_pollCalBackTxData.Count > 0)
            {
                LocusSubscribeCallBackData dat = m_pollCalBackTxData.Dequeue();
                outLocusSubscribeCallbackDatas.Add(dat);
            }
        }
        public void GetPollSubscirbeMsg(out List<LocusSubscribeCallBackData> outLocusSubscribeCallbackDatas)
        {
            outLocusSubscribeCallbackDatas = new List<LocusSubscribeCallBackData>();
            // Same draining as for transactions, applied to the message queue.
            while (m_pollCalBackMsgData.Count > 0)
            {
                LocusSubscribeCallBackData dat = m_pollCalBackMsgData.Dequeue();
                outLocusSubscribeCallbackDatas.Add(dat);
            }
        }

        private LocusSubscribeDataStream m_subscribeStream = new LocusSubscribeDataStream();

        /// <summary>
        /// First in, first out, so GetPollSubscribeTxData returns notifications in the order they
        /// were enqueued.
        /// </summary>
        private Queue<LocusSubscribeCallBackData> m_pollCalBackTxData = new Queue<LocusSubscribeCallBackData>();

        /// <summary>
        /// Kept apart from the transaction queue so each getter drains only its own kind of
        /// notification.
        /// </summary>
        private Queue<LocusSubscribeCallBackData> m_pollCalBackMsgData = new Queue<LocusSubscribeCallBackData>();

    };
}
