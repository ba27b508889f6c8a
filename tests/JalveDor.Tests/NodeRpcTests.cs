/*
 * Tests of the three node JSON-RPC paths against the stand-in node: LocusRpc queries delivered by
 * process(), game-chain commands, and the game's raw passthrough; and of the subscribe options
 * file with the RPC traffic log it turns on.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using GalnoZo;
using midaRia;
using Stubs;
using Xunit;

namespace JalveDor.Tests
{
    public class NodeRpcTests : InTempDirectory
    {
        readonly string m_oldUrl = NodeManager.RPC_URL;
        readonly StandInNode m_node = new StandInNode();

        public NodeRpcTests()
        {
            NodeManager.RPC_URL = m_node.Url;
            NodeManager.getInternalRpcResult(out _);
        }

        public override void Dispose()
        {
            NodeManager.CloseRpcMode();
            NodeManager.RPC_URL = m_oldUrl;
            m_node.Dispose();
            base.Dispose();
        }

        static void WaitFor(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!done() && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void QueryRepliesReachTheirOwnCallbacksOnlyThroughProcess()
        {
            m_node.AddAccount("ACC1");
            m_node.AddTx("ACC1", 0, 0, null);
            LocusRpc rpc = new LocusRpc();
            LocusRpc.AccountDetail detail = null;
            int detailCode = -1, errorCode = 0;
            string errorMessage = null;
            rpc.GetAccountDetail("ACC1", (result, code, message) => { detail = result; detailCode = code; });
            rpc.GetAccountDetail("NOBODY", (result, code, message) => { errorCode = code; errorMessage = message; });
            WaitFor(() => m_node.Answered == 2);
            Thread.Sleep(100);
            Assert.Equal(-1, detailCode);

            WaitFor(() => { rpc.process(); return detailCode != -1 && errorCode != 0; });
            Assert.Equal(0, detailCode);
            Assert.Equal("ACC1", detail.Identity);
            Assert.Equal(1, detail.TxChainHeight);
            Assert.Equal(-32000, errorCode);
            Assert.Equal("account not found: NOBODY", errorMessage);
        }

        [Fact]
        public void GameChainCommandsGetTheNodesValueAndAreRefusedWhenOffOrOverlapping()
        {
            m_node.HostAccount = "HOST1";
            m_node.NodeState = 4;
            NodeManager.fnRPC_Result none = (result, error) => { };
            Assert.False(NodeManager.PostGameChainRPC("GetHostAccount", null, none, false));
            Assert.False(NodeManager.RequestGameChainRPC("GetNodeState", null, none, false));
            Assert.Equal(0, m_node.Received);

            NodeManager.SetRpcMode(true);
            string host = null;
            Assert.True(NodeManager.PostGameChainRPC("GetHostAccount", null, (result, error) => host = NodeManager.RpcGetResultString(result), true));
            WaitFor(() => m_node.Answered == 1);
            Thread.Sleep(100);
            Assert.Null(host);
            WaitFor(() => { NodeManager.ProcessRpcResults(); return host != null; });
            Assert.Equal("HOST1", host);

            int state = -1;
            Assert.True(NodeManager.RequestGameChainRPC("GetNodeState", null, (result, error) => state = NodeManager.RpcGetResultInt(result), true));
            Assert.Equal(4, state);

            m_node.ReplyDelayMs = 500;
            Assert.True(NodeManager.PostGameChainRPC("SynthGetLogs", null, none, true));
            WaitFor(() => m_node.Received == 3);
            Assert.False(NodeManager.PostGameChainRPC("SynthGetLogs", null, none, true));
            Assert.False(NodeManager.RequestGameChainRPC("SynthGetLogs", null, none, true));
        }

        static bool Listed(int index)
        {
            byte[] list = NodeManager.GetNodeRpcResultList();
            for (int i = 0; list != null && i < list.Length; i += 4)
            {
                if (BinaryPrimitives.ReadInt32LittleEndian(list.AsSpan(i)) == index)
                {
                    return true;
                }
            }
            return false;
        }

        [Fact]
        public void RawRpcReplyIsTakenOnceByItsIndexAndAMissingNodeOrAMessageThatIsNotJsonGivesAnError()
        {
            m_node.Genesis = "GENESIS1";
            int index = NodeManager.PostNodeRPC("{\"jsonrpc\":\"2.0\",\"method\":\"locus_getGenesisAccount\",\"params\":[],\"id\":21}");
            WaitFor(() => Listed(index));
            JsonNode reply = JsonNode.Parse(NodeManager.TakeNodeRpcResult(index));
            Assert.Equal(21, (int)reply["id"]);
            Assert.Equal("GENESIS1", (string)reply["result"]["Genesis"]);
            Assert.Null(NodeManager.TakeNodeRpcResult(index));
            Assert.False(Listed(index));

            m_node.Dispose();
            index = NodeManager.PostNodeRPC("{\"jsonrpc\":\"2.0\",\"method\":\"locus_getGenesisAccount\",\"params\":[],\"id\":22}");
            WaitFor(() => Listed(index));
            JsonNode error = JsonNode.Parse(NodeManager.TakeNodeRpcResult(index));
            Assert.Equal(22, (int)error["id"]);
            Assert.Equal(-32000, (int)error["error"]["code"]);

            index = NodeManager.PostNodeRPC("not json");
            WaitFor(() => Listed(index));
            Assert.Equal(-32000, (int)JsonNode.Parse(NodeManager.TakeNodeRpcResult(index))["error"]["code"]);
        }

        [Fact]
        public void SubscribeOptionsFileSetsAccountAndWalkAndTurnsOnTheTrafficLog()
        {
            File.WriteAllText("subscribeOptions.txt", "account=ACC9\nlog=1\nrequestTxType=1\n");
            File.WriteAllText("locus_rpc.txt", "earlier run\n");
            BrisatroSubscribe.instance = new BrisatroSubscribe();
            LocusRpc rpc = new LocusRpc();
            Assert.Equal("ACC9", BrisatroSubscribe.instance.GetSAAccount());
            Assert.Equal(RequestOldTxType.GET_TX, BrisatroSubscribe.instance.GetRequestOldTxType());

            m_node.Genesis = "GENESIS1";
            string genesis = null;
            rpc.GetGenesisAccount((result, code, message) => genesis = result.Genesis);
            WaitFor(() => { rpc.process(); return genesis != null; });
            string log = File.ReadAllText("locus_rpc.txt");
            Assert.DoesNotContain("earlier run", log);
            int send = log.IndexOf("\tid:0\ttype:Send\t{");
            Assert.InRange(send, 0, log.IndexOf("\tid:0\ttype:Recv\t{\"Genesis\":\"GENESIS1\"}"));
        }
    }
}
