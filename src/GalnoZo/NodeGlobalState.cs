/*
 * Walks the node through startup as a chain of state objects driven by MainWindow's
 * NodeStateMachine. The chain waits for the node to be stable, waits for the host account to open,
 * waits out the confirmation time, then subscribes and marks the game ready. Each Excute checks
 * one condition and returns, so progress depends on Excute being called again; a state moves on by
 * calling change_state on the owner's machine. NodeGlobalState runs beside them and keeps the
 * open-account countdown updated. Every state is a single stateless instance, and all progress is
 * kept on the MainWindow passed in.
 */
using System;
using midaRia;
using static midaRia.MainWindow;
using System.Net.Http;
using System.Timers;
using static midaRia.NodeManager;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalnoZo
{
    public class NodeGlobalState : State<MainWindow>
    {
        private static NodeGlobalState instance = new NodeGlobalState();

        private NodeGlobalState()
        { }



        public  static NodeGlobalState get_instance()
        {
            return instance;
        }

        public override void Enter(MainWindow owner)
        {
        }

        /// <summary>
        /// The countdown runs only during an open-account phase; None, RecivedSytnAccountState and
        /// Ready skip it.
        /// </summary>
        public override void Excute(MainWindow owner)
        {
            var sync_game_playable_state = owner.SYNC_GAMEPLAYABLE_STATE;
            if (sync_game_playable_state != MainWindow.SyncGamePlayableState.None
                && sync_game_playable_state != MainWindow.SyncGamePlayableState.RecivedSytnAccountState
                && sync_game_playable_state != MainWindow.SyncGamePlayableState.Ready)
            {
                // In RPC mode the remaining seconds come back asynchronously, and only a positive
                // value without an error is shown. The return keeps the local call below from also
                // running.
                if (NodeManager.RPC_MODE == true)
                {
                    NodeManager.RequestGameChainRPC("GetSecondRemaininglConfirm", null, (result, err) => {
                        int iremain = NodeManager.RpcGetResultInt(result);
                        if(iremain> 0 && err == null)
                        {
                            owner.set_openaccount_remain_time(iremain);
                        }
                    },false);
                    return;
                }

                // Without RPC the value is read directly and passed on even when it is zero or
                // negative.
                int remain = NodeManager.GetSecondRemaininglConfirm();
                owner.set_openaccount_remain_time(remain);
            }

            return;
        }
        public override void Exit(MainWindow owner)
        {
        }
    }

    public class NodeStableCheckState : State<MainWindow>
    {
        private static NodeStableCheckState instance = new NodeStableCheckState();

        private NodeStableCheckState()
        { }

        public static NodeStableCheckState get_instance()
        {
            return instance;
        }

        /// <summary>
        /// Entering resets the start time that the wait limit below is measured from.
        /// </summary>
        public override void Enter(MainWindow owner)
        {
            owner.ChangeGamePlayableState(MainWindow.SyncGamePlayableState.FirstStable);
            owner.SetNodeStartTime();
            owner.ChangeNodeSyncState(MainWindow.ENodeSyncState.NONE);
        }

        public override void Excute(MainWindow owner)
        {
            int iSyncState = NodeManager.GetNodeState();

            // While the node state is below 2, the wait is flagged INFINITE once it passes
            // GetMaxWaitTime minutes. The NONE check makes this happen only once, and the flag
            // does not stop the state from moving on later.
            if (iSyncState < 2 && owner.GetNodeSyncState() == MainWindow.ENodeSyncState.NONE)
            {
                var lastStartTime = owner.GetNodeStartTime();
                var span = (DateTime.Now - lastStartTime);
                //Game NODESYNC에서 무한대기 
                if (span.TotalMinutes >= owner.GetMaxWaitTime())
                {
                    owner.ChangeNodeSyncState(MainWindow.ENodeSyncState.INFINITE);
                }
            }

            // A node state of 2 or higher counts as stable.
            if (iSyncState >= 2)
            {
                owner.ChangeGamePlayableState(MainWindow.SyncGamePlayableState.OpenAccount);

                owner.NodeStateMachine.change_state(OpenAccountCheckState.get_instance());
                return; //change_state로 돌아온경우는 여기서 종료
            }
        }

        public override void Exit(MainWindow owner)
        {
        }
    }

    public class OpenAccountCheckState : State<MainWindow>
    {
        private static OpenAccountCheckState instance = new OpenAccountCheckState();

        private OpenAccountCheckState()
        { }

        public static OpenAccountCheckState get_instance()
        {
            return instance;
        }

        public override void Enter(MainWindow owner)
        {
        }

        public override void Excute(MainWindow owner)
        {
            // Waits until GetHostOpenAccount reports a positive value. On the first node start,
            // RPC_POST_OPNE_ACCOUNT must also return true; otherwise the state stays and tries
            // again on the next call.
            if (NodeManager.GetHostOpenAccount() > 0)
            {
                if (owner.BRISATRO_RPC.GetFirstNodeStart())
                {
                    if (!owner.RPC_POST_OPNE_ACCOUNT())
                    {
                        return;
                    }
                }

                owner.ChangeGamePlayableState(MainWindow.SyncGamePlayableState.OpenAccountConfirm);
                owner.NodeStateMachine.change_state(OpenAccountConfirmState.get_instance());
            }
        }

        public override void Exit(MainWindow owner)
        {
        }
    }

    public class OpenAccountConfirmState : State<MainWindow>
    {
        private static OpenAccountConfirmState instance = new OpenAccountConfirmState();

        private OpenAccountConfirmState()
        { }

        public static OpenAccountConfirmState get_instance()
        {
            return instance;
        }

        public override void Enter(MainWindow owner)
        {
        }

        public override void Excute(MainWindow owner)
        {
            // OPEN_ACCOUNT_CONFIRM_TICK is compared with DateTime.Now.Ticks, so it is counted in
            // 100-nanosecond ticks. Once it passes, the playable state is set on every call until
            // the node state reaches 2.
            if (DateTime.Now.Ticks >= owner.OPEN_ACCOUNT_CONFIRM_TICK)
            {
                owner.ChangeGamePlayableState(MainWindow.SyncGamePlayableState.PostSytnAccountMsg);
                int iSyncState = NodeManager.GetNodeState();
                if (iSyncState >= 2)
                {
                    owner.NodeStateMachine.change_state(PostSAMsgState.get_instance());
                    return; //change_state로 돌아온경우는 여기서 종료
                }
            }
        }

        public override void Exit(MainWindow owner)
        {
        }
    }

    public class PostSAMsgState : State<MainWindow>
    {
        private static PostSAMsgState instance = new PostSAMsgState();

        private PostSAMsgState()
        { }

        public static PostSAMsgState get_instance()
        {
            return instance;
        }

        public override void Enter(MainWindow owner)
        {
            // Sent once on entry; the matching RPC_POST_CEHCK_END_FIRST_CALLBACK is sent when the
            // subscription is first seen joined.
            owner.RPC_POST_CEHCK_START_FIRST_CALLBACK();
        }

        public override void Excute(MainWindow owner)
        {
            // Nothing else happens while WaitForCanProposeTx returns true.
            if (owner.WaitForCanProposeTx())
                return;

            var subscribeState = BrisatroSubscribe.instance.GetSubscribeState();
            // Only a disabled subscription is requested here; the pending, joined and failed
            // states are handled by the branches below.
            if (subscribeState == SubscribeState.DISABLE_SUBSCIRBE)
            {
                BrisatroSubscribe.instance.RequestSubscribe();
            }

            var sync_game_playable_state = owner.SYNC_GAMEPLAYABLE_STATE;
            // Ready takes two calls: the call that sees the joined subscription sets
            // RecivedSytnAccountState, and the next call arrives here. Clearing both the global
            // and the current state stops this machine, so the old-transaction walk chosen by
            // RequestOldTxType starts only once.
            if (sync_game_playable_state == MainWindow.SyncGamePlayableState.RecivedSytnAccountState)
            {
                owner.ChangeGamePlayableState(MainWindow.SyncGamePlayableState.Ready);                
                owner.NodeStateMachine.change_global_state(null);
                owner.NodeStateMachine.change_state(null);
                switch(BrisatroSubscribe.instance.GetRequestOldTxType())
                {
                    case RequestOldTxType.ACCOUNT_HISTORY:
                        BrisatroSubscribe.instance.RequestOldAccountHistory();
                        break;
                    case RequestOldTxType.GET_TX:
                        BrisatroSubscribe.instance.RequestOldTxs();
                        break;
                }

                owner.DelayReverStartProcessAffnity(1000*5);
                return;
            }

            if (subscribeState == SubscribeState.JOIN_SUBSCRIBE_CHAANNEL)
            {                
                if (sync_game_playable_state == MainWindow.SyncGamePlayableState.PostSytnAccountMsg)
                {
                    owner.ChangeGamePlayableState(MainWindow.SyncGamePlayableState.RecivedSytnAccountState);
                    owner.RPC_POST_CEHCK_END_FIRST_CALLBACK(); //오픈계정 요청 이후 첫번째 성공 callback
                    owner.ShowReadyToGamePlay();
                }
            }

            else if (subscribeState == SubscribeState.FAILED_SUBSCIRBE_CHANNEL)
            {
                if (NodeManager.GetNodeState() < 2)
                {
                    return;
                }
                // A failed subscription waits until the node state is 2 or more. It then posts the
                // subscribe message on counts 0, 3, 6 and so on, and the count goes up on every
                // call.
                if (owner.POST_SUBSCRIBE_COUNT % 3 == 0)
                {
                    owner.post_subcribe_message();
                }
                owner.increament_subscribe_count();
            }
        }

        public override void Exit(MainWindow owner)
        {
        }
    }
}
