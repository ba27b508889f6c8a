/*
 * Tests of BrisatroSubscribe's subscription and of its two old-transaction walks against the
 * stand-in node, pumping LocusRpc.instance.process() as the app's timer does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GalnoZo;
using GalnoZo.JalveDor;
using midaRia;
using Stubs;
using Xunit;

namespace JalveDor.Tests
{
    public class SubscribeTests : InTempDirectory
    {
        const string Account = "SA_TEST_ACCOUNT";
        readonly string m_oldUrl = NodeManager.RPC_URL;
        readonly StandInNode m_node = new StandInNode();

        public SubscribeTests()
        {
            NodeManager.RPC_URL = m_node.Url;
            NodeManager.getInternalRpcResult(out _);
            m_node.AddAccount(Account);
            BrisatroSubscribe.instance = new BrisatroSubscribe();
            BrisatroSubscribe.instance.SetSAAccount(Account);
            new LocusRpc();
        }

        public override void Dispose()
        {
            NodeManager.RPC_URL = m_oldUrl;
            m_node.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Pumps as the app's timer does until done holds; at most 5 s.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            do
            {
                Thread.Sleep(5);
                LocusRpc.instance.process();
            }
            while (!done() && DateTime.Now < deadline);
        }

        [Fact]
        public void SubscribeJoinsForAKnownAccountAndFailsWhenTheNodeRefuses()
        {
            BrisatroSubscribe subscribe = BrisatroSubscribe.instance;
            subscribe.RequestSubscribe();
            Assert.Equal(SubscribeState.REQUEST_SUBSCRIBE_CHANNEL, subscribe.GetSubscribeState());
            Pump(() => subscribe.GetSubscribeState() != SubscribeState.REQUEST_SUBSCRIBE_CHANNEL);
            Assert.Equal(SubscribeState.JOIN_SUBSCRIBE_CHAANNEL, subscribe.GetSubscribeState());

            subscribe.ResetStatus();
            subscribe.SetSAAccount("UNKNOWN_ACCOUNT");
            subscribe.RequestSubscribe();
            Pump(() => subscribe.GetSubscribeState() != SubscribeState.REQUEST_SUBSCRIBE_CHANNEL);
            Assert.Equal(SubscribeState.FAILED_SUBSCIRBE_CHANNEL, subscribe.GetSubscribeState());
        }

        /// <summary>
        /// Heights 0 to 25 at round 20, so the goal round is 17. Activate-data txs at 20 (round 19)
        /// and 12 (round 17) are met on the way down; the one at 3 lies past the goal. The chain's
        /// post-data tx and the inactive activate-data tx carry nothing the walks keep, nor does
        /// the timed-out list.
        /// </summary>
        void FillChain()
        {
            int post = (int)TxType.TX_POST_DATA_SA, activate = (int)TxType.TX_ACTIVATE_DATA_SA;
            m_node.Round = 20;
            for (int height = 0; height <= 25; height++)
            {
                if (height == 20 || height == 12 || height == 3)
                {
                    m_node.AddTx(Account, activate, height == 20 ? 19 : height == 12 ? 17 : 5, Encoding.UTF8.GetBytes("a" + height));
                }
                else
                {
                    m_node.AddTx(Account, height == 18 ? post : 0, 0, Encoding.UTF8.GetBytes("p" + height));
                }
            }
            m_node.AddInactiveTx(Account, "Txs", post, Encoding.UTF8.GetBytes("i1"));
            m_node.AddInactiveTx(Account, "PendingTxs", post, Encoding.UTF8.GetBytes("i2"));
            m_node.AddInactiveTx(Account, "UnconfirmedTxs", activate, Encoding.UTF8.GetBytes("i3"));
            m_node.AddInactiveTx(Account, "TimeoutTxs", post, Encoding.UTF8.GetBytes("i4"));
        }

        static readonly string[] Expected = { "a12", "a20", "i1", "i2" };

        static string[] Taken()
        {
            BrisatroSubscribe.instance.GetSubscribeTxDatas(out List<byte[]> datas);
            return datas.Select(data => Encoding.UTF8.GetString(data)).OrderBy(text => text, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Pumps until the walk has handed over as many payloads as expected; sorted.
        /// </summary>
        static string[] PumpPayloads(int count = 4)
        {
            var taken = new List<string>();
            Pump(() => { taken.AddRange(Taken()); return taken.Count >= count; });
            return taken.OrderBy(text => text, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void GetTxWalkGoesDownToTheGoalRoundAndHandsEachPayloadOnce()
        {
            FillChain();
            BrisatroSubscribe.instance.RequestOldTxs();
            Assert.Equal(Expected, PumpPayloads());
            Assert.Empty(Taken());

            // A second walk, once the first one's 23 calls are answered, goes down as far again.
            Pump(() => m_node.Answered == 23);
            BrisatroSubscribe.instance.RequestOldTxs();
            Assert.Equal(Expected, PumpPayloads());
        }

        [Fact]
        public void HistoryWalkFetchesTheHeightsMissingFromShortPagesOneByOne()
        {
            FillChain();
            m_node.HistoryLimit = 4;
            BrisatroSubscribe.instance.RequestOldAccountHistory();
            Assert.Equal(Expected, PumpPayloads());
        }

        /// <summary>
        /// Round 8 sets the goal at round 5: a full page from 25, then pages without txs, whose
        /// heights are fetched one by one before the walk goes on below them.
        /// </summary>
        [Fact]
        public void HistoryWalkFetchesTheHeightsOfAnEmptyPageAfterAFullOneAndGoesOnBelow()
        {
            FillChain();
            m_node.Round = 8;
            m_node.EmptyHistoryFrom = 15;
            BrisatroSubscribe.instance.RequestOldAccountHistory();
            Assert.Equal(new[] { "a12", "a20", "a3", "i1", "i2" }, PumpPayloads(5));
        }
    }
}
