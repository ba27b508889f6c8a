/*
 * Stand-in for the chain node's JSON-RPC server (the node inside lcnode.dll), for tests. It listens
 * on 127.0.0.1 at a free port and answers POSTed JSON-RPC 2.0 requests, echoing each request's id,
 * from what it keeps in memory and a test fills: accounts with their tx chains and inactive tx
 * lists, the genesis account, the round, the guests, and the state behind debug_gameChainCmd. Game
 * data and chat that are sent come back once on the next get, as callback records (type byte,
 * account, height, tx hash, data length, data), like the node's local loopback; with nothing
 * queued the get answers a null Value. An unknown account, method or command answers a JSON-RPC
 * error object.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Requests are served on pool threads, but every Call and every test-side method that changes
    /// accounts or txs holds m_lock, so they do not interleave; Received counts a request before
    /// the ReplyDelayMs wait and Answered counts it after the reply, even when writing the reply
    /// fails, so a test can tell a waiting request from an answered one.
    /// </summary>
    public class StandInNode : StandInHttpServer
    {
        const int AccountSize = 42;
        const int HashSize = 32;
        const byte RecordGameData = 1;
        const byte RecordChat = 2;

        class RpcError : Exception
        {
            public int Code;

            public RpcError(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        readonly object m_lock = new object();
        readonly Dictionary<string, List<JsonObject>> m_chains = new Dictionary<string, List<JsonObject>>();
        readonly Dictionary<string, JsonObject> m_inactiveTxs = new Dictionary<string, JsonObject>();
        readonly HashSet<string> m_subscribed = new HashSet<string>();
        readonly List<byte[]> m_gameData = new List<byte[]>();
        readonly List<byte[]> m_gameChat = new List<byte[]>();
        int m_sentCount;
        int m_received;
        int m_answered;

        public string Genesis = "";
        public int Round;
        public List<string> Guests = new List<string>();
        /// <summary>
        /// Most txs one locus_getAccountHistory reply carries, to make short pages.
        /// </summary>
        public int HistoryLimit = int.MaxValue;
        /// <summary>
        /// A locus_getAccountHistory page whose top lies at or below this height comes back with
        /// Txs null, as the node sometimes answers a page with an empty list.
        /// </summary>
        public int EmptyHistoryFrom = -1;
        /// <summary>
        /// Waited after a request arrives and before it is answered.
        /// </summary>
        public int ReplyDelayMs;
        public int NodeState;
        public string HostAccount = "";
        public int SecondRemainingConfirm;
        /// <summary>
        /// Handed back and cleared by SynthGetLogs.
        /// </summary>
        public string Logs = "";

        public int Received => Volatile.Read(ref m_received);
        public int Answered => Volatile.Read(ref m_answered);

        public void AddAccount(string account)
        {
            lock (m_lock)
            {
                m_chains[account] = new List<JsonObject>();
                m_inactiveTxs[account] = new JsonObject();
            }
        }

        /// <summary>
        /// Appends a tx at the top of the account's chain and returns its height; null data
        /// leaves the tx without Data.
        /// </summary>
        public int AddTx(string account, int type, int round, byte[] data)
        {
            lock (m_lock)
            {
                List<JsonObject> chain = Chain(account);
                chain.Add(NewTx(type, chain.Count, round, data));
                return chain.Count - 1;
            }
        }

        /// <summary>
        /// Adds a tx of the account to one of its inactive lists: TimeoutTxs, Txs, UnconfirmedTxs,
        /// PendingTxs or ConflictedTxs.
        /// </summary>
        public void AddInactiveTx(string account, string list, int type, byte[] data)
        {
            lock (m_lock)
            {
                Chain(account);
                JsonObject lists = m_inactiveTxs[account];
                if (lists[list] == null)
                {
                    lists[list] = new JsonArray();
                }
                JsonArray txs = lists[list].AsArray();
                txs.Add(new JsonObject { ["Sender"] = account, ["Index"] = txs.Count, ["Tx"] = NewTx(type, 0, 0, data) });
            }
        }

        static JsonObject NewTx(int type, int height, int round, byte[] data)
        {
            JsonObject tx = new JsonObject { ["Type"] = type, ["Height"] = height, ["Round"] = round };
            if (data != null)
            {
                tx["Data"] = Convert.ToBase64String(data);
            }
            return tx;
        }

        List<JsonObject> Chain(string account)
        {
            List<JsonObject> chain;
            if (account == null || !m_chains.TryGetValue(account, out chain))
            {
                throw new RpcError(-32000, "account not found: " + account);
            }
            return chain;
        }

        protected override void Handle(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            Interlocked.Increment(ref m_received);
            if (ReplyDelayMs > 0)
            {
                Thread.Sleep(ReplyDelayMs);
            }

            JsonObject reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = null };
            try
            {
                JsonObject request;
                try
                {
                    request = JsonNode.Parse(body).AsObject();
                }
                catch (Exception)
                {
                    throw new RpcError(-32700, "parse error");
                }
                reply["id"] = request["id"]?.DeepClone();

                JsonObject parameters = null;
                if (request["params"] is JsonArray list && list.Count > 0)
                {
                    parameters = list[0] as JsonObject;
                }
                lock (m_lock)
                {
                    reply["result"] = Call((string)request["method"], parameters ?? new JsonObject());
                }
            }
            catch (RpcError e)
            {
                reply["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message };
            }
            catch (Exception e)
            {
                reply["error"] = new JsonObject { ["code"] = -32602, ["message"] = "invalid params: " + e.Message };
            }

            try
            {
                Reply(context.Response, 200, Encoding.UTF8.GetBytes(reply.ToJsonString()), "application/json");
            }
            catch (Exception)
            {
            }
            Interlocked.Increment(ref m_answered);
        }

        JsonNode Call(string method, JsonObject p)
        {
            switch (method)
            {
                case "locus_getAccountDetail":
                    {
                        string account = (string)p["account"];
                        return new JsonObject { ["Identity"] = account, ["TxChainHeight"] = Chain(account).Count };
                    }
                case "locus_getGenesisAccount":
                    return new JsonObject { ["Genesis"] = Genesis };
                case "locus_getTx":
                    {
                        List<JsonObject> chain = Chain((string)p["account"]);
                        int height = (int)p["height"];
                        if (height < 0 || height >= chain.Count)
                        {
                            throw new RpcError(-32000, "no tx at height " + height);
                        }
                        return new JsonObject { ["Tx"] = chain[height].DeepClone() };
                    }
                case "locus_getConciseNodeStatus":
                case "locus_getNodeStatus":
                    return new JsonObject { ["Host"] = HostAccount, ["Round"] = Round };
                case "locus_getAccountHistory":
                    {
                        // The txs from height down, at most count of them, the highest first.
                        List<JsonObject> chain = Chain((string)p["account"]);
                        int height = (int)p["height"];
                        int count = (int)p["count"];
                        JsonArray txs = new JsonArray();
                        for (int h = Math.Min(height, chain.Count - 1); h >= 0 && h > height - count && txs.Count < HistoryLimit; h--)
                        {
                            txs.Add(chain[h].DeepClone());
                        }
                        return new JsonObject { ["Txs"] = height <= EmptyHistoryFrom ? null : txs };
                    }
                case "locus_getInactiveTxList":
                    {
                        string account = (string)p["Account"];
                        Chain(account);
                        return m_inactiveTxs[account].DeepClone();
                    }
                case "locus_subscribeAddress":
                    {
                        string published = (string)p["published"];
                        Chain(published);
                        if ((bool)p["add"])
                        {
                            m_subscribed.Add(published);
                        }
                        else
                        {
                            m_subscribed.Remove(published);
                        }
                        return new JsonObject();
                    }
                case "locus_findDuplicateSubscriber":
                    return new JsonObject { ["Exist"] = m_subscribed.Contains((string)p["published"]) };
                case "debug_getGuestsInfo":
                    {
                        JsonArray accounts = new JsonArray();
                        foreach (string guest in Guests)
                        {
                            accounts.Add(guest);
                        }
                        return new JsonObject { ["Accounts"] = accounts };
                    }
                case "debug_gameChainCmd":
                    return new JsonObject { ["Value"] = GameChainCmd((string)p["Cmd"], (string)p["Param"]) };
                default:
                    throw new RpcError(-32601, "the method " + method + " does not exist");
            }
        }

        JsonNode GameChainCmd(string cmd, string param)
        {
            switch (cmd)
            {
                case "GetNodeState":
                    return NodeState;
                case "GetHostAccount":
                    return HostAccount;
                case "GetSecondRemaininglConfirm":
                    return SecondRemainingConfirm;
                case "SynthGetLogs":
                    {
                        string logs = Logs;
                        Logs = "";
                        return logs;
                    }
                case "SynthGetGameData":
                    return TakeRecords(m_gameData);
                case "SynthGetGameChat":
                    return TakeRecords(m_gameChat);
                case "SynthSendGameData":
                    m_gameData.Add(NewRecord(RecordGameData, Convert.FromBase64String(param)));
                    return null;
                case "SynthSendGameChat":
                    m_gameChat.Add(NewRecord(RecordChat, Convert.FromBase64String(param)));
                    return null;
                default:
                    throw new RpcError(-32601, "unknown game-chain command " + cmd);
            }
        }

        byte[] NewRecord(byte type, byte[] data)
        {
            byte[] record = new byte[1 + AccountSize + 4 + HashSize + 4 + data.Length];
            record[0] = type;
            Encoding.ASCII.GetBytes(HostAccount, 0, Math.Min(HostAccount.Length, AccountSize), record, 1);
            BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(1 + AccountSize), ++m_sentCount);
            SHA256.HashData(data).CopyTo(record, 1 + AccountSize + 4);
            BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(1 + AccountSize + 4 + HashSize), data.Length);
            data.CopyTo(record, 1 + AccountSize + 4 + HashSize + 4);
            return record;
        }

        static string TakeRecords(List<byte[]> records)
        {
            if (records.Count == 0)
                return null;
            MemoryStream all = new MemoryStream();
            foreach (byte[] record in records)
            {
                all.Write(record, 0, record.Length);
            }
            records.Clear();
            return Convert.ToBase64String(all.ToArray());
        }
    }
}
