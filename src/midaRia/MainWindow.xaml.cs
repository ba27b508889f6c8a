/*
 * Hosts a blockchain node from a WPF window. On load it picks a chain preset, takes a named
 * single-instance mutex, checks for node updates and, on some presets, asks for a keystore
 * password. It then starts the node on a background thread through NodeManager. After that,
 * dispatcher timers drive the running node. A 100 ms tick pulls logs, game data, chat, node state
 * and the host account, either through native buffers or through RPC. A 1 s tick advances the
 * StateMachine and handles a delayed close and an affinity revert. A 3 s tick posts a JSON status
 * payload to a local monitor page in WebView2, whose fields are filled by node-status callbacks.
 * Closing stops the node, joins its thread, and releases the tray icon, the mutex and the shared
 * memory maps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Interop;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Media;
using System.Text;
using System.Numerics;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Gamechain;
using GalnoZo;
using System.Windows.Media.Imaging;
using System.Text.Json;


namespace midaRia
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>

    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// UpdateGamechain overwrites both statics from the downloaded version info whenever it
        /// carries a BuildTime. RunNode does not read them; it reads buildTime from the preset
        /// instead.
        /// </summary>
        public static string buildTime { get; set; } = "130";
        public static string networkID { get; set; } = "60101";

        /// <summary>
        /// Passed to LauncherFunction.IsUpdateNodeInfo. It also decides in SafeMoveWithOverwrite
        /// whether the new version file is copied over the old one. While it is false, that source
        /// file is only deleted.
        /// </summary>
        private static bool save_downloaded_version_file = false;

        /// <summary>
        /// Used by SystemMouseDown to send the command chosen from the system menu back to this
        /// window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);
        [DllImport("User32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("User32.dll")]
        private static extern int TrackPopupMenu(IntPtr hMenu,
        uint uFlags, int x, int y, int nReserved, IntPtr hWnd, IntPtr prcRect);

        /// <summary>
        /// Snapshot taken when the window is constructed. WindowLocationChanged walks this array,
        /// so monitors attached later are not in it.
        /// </summary>
        System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;

        /// <summary>
        /// Keyed by window handle and by port. Window_Loaded adds one receive map and one send map
        /// for Option.DEV_SERVER_PORT, and ReleaseSystemResource clears all three dictionaries.
        /// </summary>
        private Dictionary<IntPtr, int> m_WindowHandleToPort = new Dictionary<IntPtr, int>();
        private Dictionary<int, SharedMemory> m_RecvSharedMemory = new Dictionary<int, SharedMemory>();
        private Dictionary<int, SharedMemory> m_SendSharedMemory = new Dictionary<int, SharedMemory>();
        /// <summary>
        /// Byte sizes of the unmanaged buffers that timer1_Tick and CloseNode allocate and free
        /// around each native read of logs, game data or chat.
        /// </summary>
        private int mTxBuffSize = 65536;
        private int mStrBuffSize = 65536;

        /// <summary>
        /// Queue of chat lines that GetChatMessageToJson drains from the front, in insertion order.
        /// </summary>
        private List<string> mListChatMessage = new List<string>();
       
        private const uint WM_USER = 0x0400;
        /// <summary>
        /// Every custom message id below is a fixed offset from this base. A sender must use the
        /// same numbers, so changing an offset changes the message a peer has to send.
        /// </summary>
        private const uint WM_USER_LOCUS_MSG = 0x3412;
        private const uint WM_USER_LOCUS_CREATE_SHARED_MEORY_MSG = WM_USER_LOCUS_MSG + 1;
        private const uint WM_USER_LOCUS_SENDTX = WM_USER_LOCUS_MSG + 2;
        private const uint WM_USER_NODESTATE = WM_USER_LOCUS_MSG + 3;
        private const uint WM_USER_GAMELIST = WM_USER_LOCUS_MSG + 4;
        private const uint WM_USER_LASTERROR = WM_USER_LOCUS_MSG + 5;
        private const uint WM_USER_SUBSCRIBE = WM_USER_LOCUS_MSG + 6;
        private const uint WM_USER_GET_HOST_ACCOUNT = WM_USER_LOCUS_MSG + 7;
        private const uint WM_USER_GET_HOST_KEYSTORE = WM_USER_LOCUS_MSG + 8;

        private const uint WM_USER_GET_FIRST_START = WM_USER_LOCUS_MSG + 14;
        private const uint WM_USER_GET_GAME_PLAY_STATE = WM_USER_LOCUS_MSG + 15;
        private const uint WM_USER_GET_SECOND_REMAINING_CONFIRM = WM_USER_LOCUS_MSG + 16;
        private const uint WM_USER_GET_INFINITE_SYNC_STATE = WM_USER_LOCUS_MSG + 17;
        private const uint WM_USER_SET_REPORT_NODE_LOG = WM_USER_LOCUS_MSG + 18;
        private const uint WM_USER_GET_CHATMESSAGE = WM_USER_LOCUS_MSG + 19;
        private const uint WM_USER_SEND_CHATMESSAGE = WM_USER_LOCUS_MSG + 20;
        private const uint WM_USER_SAVE_MULTIDATA = WM_USER_LOCUS_MSG + 21;
        private const uint WM_USER_LOAD_MULTIDATA = WM_USER_LOCUS_MSG + 22;

        private const uint WM_USER_RPC_CALL = WM_USER_LOCUS_MSG + 30;
        private const uint WM_USER_RPC_TAKE = WM_USER_LOCUS_MSG + 31;
        private const uint WM_USER_RPC_RESULTS = WM_USER_LOCUS_MSG + 32;

        private const uint WM_USER_GET_BRISATRO_PUBLISHER = WM_USER_LOCUS_MSG + 35;

        private const uint WM_USER_SUCCESS_LOAD_MULTIDATA = WM_USER_LOCUS_MSG + 36;
        private const uint WM_USER_REVERT_LOAD_MULTIDATA = WM_USER_LOCUS_MSG + 37;

        /// <summary>
        /// Codes carried in wParam and dispatched by RecvClientMessage: 900 asks the window to
        /// quit, 901 asks whether loading has finished, and 902 asks for the DLL compare result.
        /// </summary>
        private const int LOCUS_MSG_QUIT = 900;
        private const int LOCUS_MSG_LOAD_COMPLETE = 901;
        private const int LOCUS_MSG_COMPARE_DLL = 902;
       

        /// <summary>
        /// Size in bytes of each shared memory map created in Window_Loaded.
        /// </summary>
        private const int mShareMemorySize = 65536;
        /// <summary>
        /// Used as the byte length of the buffer that receives the host account string from
        /// NodeManager.GetHostAccount.
        /// </summary>
        private const int mReqRoomListMax = 80;

        
        /// <summary>
        /// Runs RunNode. A Thread object can be started only once, so CloseNode replaces it with a
        /// fresh one and NodeStart can start the node again.
        /// </summary>
        private Thread m_NodeThread = null;

      
       
        /// <summary>
        /// True while the window is hidden to the tray. The tray double-click uses it to choose
        /// between showing and hiding the window.
        /// </summary>
        private bool m_IsHide = false;

        /// <summary>
        /// Counts 100 ms ticks of m_Timer. The first tick skips the polling block, and every tenth
        /// tick refreshes the match list.
        /// </summary>
        private int m_LogTimeCount = 0;
        private IntPtr mTxBuffer = IntPtr.Zero;
        private IntPtr mStrBuffer = IntPtr.Zero;
        /// <summary>
        /// Held across the polling block of timer1_Tick and released before the genesis-account
        /// step.
        /// </summary>
        private Mutex mMutex = new Mutex();
        private GameManager m_GameManager = new GameManager();
        /// <summary>
        /// The room picked in listView_Match. Null means the join button reads Create Game and
        /// launches a new BRISATRO game.
        /// </summary>
        private GameManager.GameRoomInfo m_SelectedGameRoomInfo = null;
        
        /// <summary>
        /// NodeStart and the log-upload step in timer1_Tick reset this to NONE.
        /// </summary>
        public enum ENodeSyncState {
            NONE,
            INFINITE,
        }

        /// <summary>
        /// Argreement is consumed once by timer1_Tick, which then uploads the log file.
        /// </summary>
        public enum EPostLogAgreementState
        {
            None,
            Argreement,
            Disagree,
        }

        /// <summary>
        /// WaitForCanProposeTx advances this by polling. From Unkown it moves to NotYetOpenConfirm
        /// or OpenConfirmed, and it ends at CanProposeTx. An RPC error drops it back to Unkown.
        /// </summary>
        public enum HostAccountState {
            Unkown,
            NotYetOpenConfirm,
            OpenConfirmed,
            CanProposeTx,
        }
        /// <summary>
        /// CloseNode sets JoinFailed when the node thread does not end; Window_Closing then kills
        /// the process.
        /// </summary>
        private enum NodeThreadExitStaus { 
            ExitSuccess, 
            JoinFailed 
        }

        /// <summary>
        /// Throttle for WaitForCanProposeTx. CanRequest allows the next query, Progress means a
        /// query is outstanding, and Wait counts down calls before querying again.
        /// </summary>
        private enum RpcState {
            CanRequest,
            Wait,
            Progress,
        }

        /// <summary>
        /// NodeStart sets None, and update_GetGameTags moves PostSytnAccountMsg to
        /// RecivedSytnAccountState. Other steps go through the public ChangeGamePlayableState.
        /// </summary>
        public enum SyncGamePlayableState { 
            None,
            FirstStable,
            OpenAccount,
            OpenAccountConfirm,
            PostSytnAccountMsg,
            RecivedSytnAccountState,
            Ready,
        }

        public BrisatroRpcLog BRISATRO_RPC { get { return m_RpcLog; } }

        public SyncGamePlayableState SYNC_GAMEPLAYABLE_STATE { get { return m_sync_gameplayable_state; } }
        private SyncGamePlayableState m_sync_gameplayable_state = SyncGamePlayableState.None;
        /// <summary>
        /// CloseNode disposes this timer when it is set.
        /// </summary>
        private System.Threading.Timer m_First_Recived_SynthAccount_Timer = null;

        /// <summary>
        /// Thumbnails loaded in Window_Loaded and shown by SelectGameMatch for the chosen game.
        /// </summary>
        private System.Windows.Media.ImageSource m_ImageSourceBrisatro_Small;
        private System.Windows.Media.ImageSource m_ImageSourceDerby_Small;
        private System.Windows.Media.ImageSource m_ImageSourceFort_Small;
        private System.Windows.Media.ImageSource m_ImageDosBox_Small;

        /// <summary>
        /// Pointer position at a left press, in window coordinates. SystemMouseMove compares it
        /// with the current position to detect a drag.
        /// </summary>
        private Point startPos;

        /// <summary>
        /// Keys are the game codes BRISATRO, WinDerby and Fortress, the same codes SelectGameMatch
        /// uses. GameManager loads and saves the option paths through this map.
        /// </summary>
        private Dictionary<string, TextBox> m_OptionGamePathTextBox = new Dictionary<string, TextBox>();

        private BrisatroRpcLog m_RpcLog = new BrisatroRpcLog();
        /// <summary>
        /// Game code used to filter the match list. It starts as BRISATRO to match comboBox_Game
        /// index 0.
        /// </summary>
        private string m_MatchGameCode = "BRISATRO";

        /// <summary>
        /// Node state shown in the UI: -2 before start, -1 after CloseNode, 1 while syncing, and 2
        /// or 3 when stable. A value of 2 or more is required to join a game and to request the
        /// genesis account.
        /// </summary>
        private int m_NodeState = -2;
        /// <summary>
        /// True only when this process created the JalveDor mutex. It gates the close prompt, the
        /// node shutdown and ReleaseMutex.
        /// </summary>
        private bool m_CreateNewMutex = false;
        private Mutex m_CreateNameMutex;

       
        /// <summary>
        /// When true, Window_Closing skips the confirmation prompt. The close paths also check it
        /// so a close already in progress is not requested twice.
        /// </summary>
        private bool m_CloseWindowForced = false;
        public StateMachine<MainWindow> NodeStateMachine { get { return m_state_machine; } }
       
        /// <summary>
        /// Latch so the open-account log is posted once per node start. NodeStart resets it.
        /// </summary>
        private bool m_Post_RPC_HOST_OPENACCOUNT = false;

        private System.Windows.Forms.NotifyIcon notifyIcon_node = new System.Windows.Forms.NotifyIcon();


        private System.Windows.Threading.DispatcherTimer m_Timer = new System.Windows.Threading.DispatcherTimer();
        private System.Windows.Threading.DispatcherTimer m_NodeStateMachineTimer = new System.Windows.Threading.DispatcherTimer();

        private StateMachine<MainWindow> m_state_machine = null;

        /// <summary>
        /// Deadline in DateTime ticks (100 ns units), computed by set_openaccount_remain_time. Zero
        /// means none has been set.
        /// </summary>
        private long m_open_account_confirm_tick = 0L;
        public long OPEN_ACCOUNT_CONFIRM_TICK {  get { return m_open_account_confirm_tick; } }
        private long m_get_remain_tick = 0L;

       

        private List<GameDescription> m_GameDescriptions = new List<GameDescription>();

        private string m_LogFileBackupPath = "GameChain.log.bak";
        private string m_LogFilePath = "GameChain.log";
        private ProcessExcuteType m_processExcuteType = ProcessExcuteType.Default;
        private bool m_bLoadWindowComplete = false;

        /// <summary>
        /// Equal blocks the node: RunNode, timer1_Tick and GetNeworkTime return early, and
        /// NodeStart leaves the start button disabled. Window_Loaded sets NotEqual only on a
        /// version-check path and then stores the real compare result.
        /// </summary>
        private NODE_DLL_COMPARE m_nodeDllCompare = NODE_DLL_COMPARE.Equal;

        /// <summary>
        /// When true, timer1_Tick switches NodeManager into RPC mode once its RPC endpoint reports
        /// ready.
        /// </summary>
        public bool NODE_RPC_MODE = false;
        private LocusRpc m_locusRpc = null;

        /// <summary>
        /// Last remaining-seconds value given to set_openaccount_remain_time. -1 means none since
        /// NodeStart.
        /// </summary>
        private int m_remain_open_acount_confirm_second = -1;
        /// <summary>
        /// The _ns checker serves the NS and testnet presets, and the other checker serves the
        /// game-chain presets. On NS presets Window_Loaded sets the second one to null.
        /// </summary>
        private LocusGetLatestNodeVersionNS m_get_latest_node_version_ns = new LocusGetLatestNodeVersionNS();
        private LocusGetLatestNodeVersion m_get_latest_node_version = new LocusGetLatestNodeVersion();
        private System.Windows.Threading.DispatcherTimer m_nodeVersionUpdateTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Filled once by the genesis-account RPC in timer1_Tick. While it is empty, each tick may
        /// retry the request. m_requestGenesisAccount keeps only one request in flight.
        /// </summary>
        private string m_genesisAccount = string.Empty;
        private bool m_requestGenesisAccount = false;
        /// <summary>
        /// TickCount64 deadline set by DelayClose. Zero means no delayed close is pending.
        /// </summary>
        private long m_forceWaitCloseTick = 0;

        private JalveDor.JalveDorStartPreset m_locusNodeStartPreset;
        /// <summary>
        /// The preset entry chosen in Window_Loaded. The buildTime and keystorePwd writes made at
        /// load time go to this object.
        /// </summary>
        private JalveDor.JalveDorStartPresetInfo m_statedPresetInfo;

        private JalveDor.LocalNodeInformation m_localNodeInfomation = new JalveDor.LocalNodeInformation();
        private JalveDor.LocusRoundChange m_roundChange = new JalveDor.LocusRoundChange();
        private JalveDor.LocusGuestAddAlarm m_guesetAddAlarm = new JalveDor.LocusGuestAddAlarm();
        /// <summary>
        /// Posts m_payload to the monitor page every 3 s. It is started only after the page
        /// finishes navigating.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_postWebMessageTimer = new System.Windows.Threading.DispatcherTimer();

        private const int first_recived_synth_account_messsage_period = 3000;
        private HwndSource hwndSource;
        /// <summary>
        /// Affinity the process had at load, captured before the hide argument narrows it to one
        /// core. Zero means it was not captured.
        /// </summary>
        private IntPtr m_startProcessAffinity = IntPtr.Zero;
        private PayLoad m_payload = new PayLoad();
        private BigInteger m_hostIncentive = BigInteger.Zero;
        /// <summary>
        /// Latch so the node log file is uploaded at most once per node start.
        /// </summary>
        private bool m_bSendInfiniteSyncLog;
        /// <summary>
        /// Set by onNodeVersionUpdate when a newer node version is found while a game runs.
        /// onGameProcessCheck closes the window once that game has exited.
        /// </summary>
        private bool m_node_version_update;
        /// <summary>
        /// Defaults to ExitSuccess. CloseNode sets JoinFailed after five failed one-second joins of
        /// the node thread.
        /// </summary>
        private NodeThreadExitStaus nodeThreadExitStaus;


        public class TimeUtil
        {
            /// <summary>
            /// Milliseconds since the Unix epoch. A Utc DateTime converts with a zero offset, for
            /// example 1970-01-01 00:00:01 UTC gives 1000.
            /// </summary>
            public static long timestamp(DateTime dt)
            {
                return new DateTimeOffset(dt).ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// Builds the status message sent to the monitor page. Its shape is
        /// {"action":"jalvedor-update-status","data":{...}}, and every numeric field is held as a
        /// string.
        /// </summary>
        public class PayLoad
        {
            /// <summary>
            /// One resource sample for the page's chart.
            /// </summary>
            public class chartData
            {
                public long ts { get; set; }
                public double cpu { get; set; }
                public long memory { get; set; }
                public long storage { get; set; }
            }

            /// <summary>
            /// Property names are written as-is as the JSON keys under data, so renaming one
            /// changes what the page receives.
            /// </summary>
            private class data
            {
                public string uptime { get; set; }
                public string accounts { get; set; }
                public string rs { get; set; }
                public string wrs { get; set; }
                public string incentive { get; set; }
                public string shardid { get; set; }
                public string interpeercount { get; set; }
                public string intrapeercount { get; set; }
                public string totalheight { get; set; }
                public string round { get; set; }
                public string prunedRound { get; set; }
                public string totalshard { get; set; }
                public string balance { get; set; }
                public string unactbalance { get; set; }
                public string lockbalance { get; set; }
                public string grant { get; set; }
                public string txchainheight { get; set; }
                public chartData[] chart { get; set; }
            }

            private string m_action = "jalvedor-update-status";
            private data m_data = new data();

            /// <summary>
            /// Each setter stores a decimal string, so values such as BigInteger balances keep
            /// every digit in the JSON.
            /// </summary>
            public void SetUpTime(long uptime)
            {
                m_data.uptime = string.Format("{0}", uptime);
            }

            public void SetAccounts(int accounts)
            {
                m_data.accounts = string.Format("{0}", accounts);
            }

            public void SetRS(uint rs)
            {
                m_data.rs = string.Format("{0}", rs);
            }

            public void SetWRS(uint wrs)
            {
                m_data.wrs = string.Format("{0}", wrs);
            }

            public void SetIncentive(ref BigInteger incentive)
            {
                m_data.incentive = incentive.ToString();
            }

            public void SetShardId(int shardId)
            {
                m_data.shardid = string.Format("{0}", shardId);
            }

            public void SetInterPeerCount(int interPeerCount)
            {
                m_data.interpeercount = string.Format("{0}", interPeerCount);
            }

            public void SetIntraPeerCount(int intraPeerCount)
            {
                m_data.intrapeercount = string.Format("{0}", intraPeerCount);
            }

            public void SetTotalHeight(string totalHeight)
            {
                m_data.totalheight = totalHeight;
            }

            public void SetRound(uint round)
            {
                m_data.round = string.Format("{0}", round);
            }

            public void SetPruneRound(uint pruneRound)
            {
                m_data.prunedRound = string.Format("{0}", pruneRound);
            }

            public void SetTotalShard(int totalShartd)
            {
                m_data.totalshard = string.Format("{0}", totalShartd);
            }

            public void SetBalance(string balance)
            {
                m_data.balance = balance;
            }

            public void SetUnactBalance(string unactbalance)
            {
                m_data.unactbalance = unactbalance;
            }

            public void SetLockBalance(BigInteger lockbalance)
            {
                m_data.lockbalance = lockbalance.ToString();
            }

            public void SetTxChainHeight(int txChainHeight)
            {
                m_data.txchainheight = string.Format("{0}", txChainHeight);
            }

            /// <summary>
            /// Null sets chart to null in the JSON. Otherwise each call builds a new array and
            /// copies every sample field by field.
            /// </summary>
            public void SetChartData(JalveDor.ResourceUsage[] resoucrUsages)
            {
                if (resoucrUsages == null)
                {
                    m_data.chart = null;
                    return;
                }

                m_data.chart = new chartData[resoucrUsages.Length];
                for (int i = 0; i < resoucrUsages.Length; i++)
                {
                    m_data.chart[i] = new chartData();
                    m_data.chart[i].ts = resoucrUsages[i].ts;
                    m_data.chart[i].cpu = resoucrUsages[i].cpu;
                    m_data.chart[i].memory = resoucrUsages[i].memory;
                    m_data.chart[i].storage = resoucrUsages[i].storage;
                }
            }

            /// <summary>
            /// The data object is serialized as it is at the time of the call, so later setter
            /// calls affect only later messages.
            /// </summary>
            public override string ToString()
            {
                JsonObject json = new JsonObject
                {
                    ["action"] = m_action,
                    ["data"] = JsonSerializer.SerializeToNode(m_data)
                };
                return json.ToString();
            }
        }

       
        private PopupNoticeSource m_popupNoticeSource;
        private WebView2Utilities.PopupNotice noticePopup;
        private bool lcnode_dll_updated = false;
        private WebView2Utilities.NoticeChecker noticeChecker;

        /// <summary>
        /// Registers every chain preset, hides four tabs until options.txt turns them on, and
        /// selects TESTNET2 as the preset Window_Loaded will use.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            noticePopup = new WebView2Utilities.PopupNotice("MidaRia_WV2");
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
           
            CommandTab.Visibility = Visibility.Hidden;
            MatchingTab.Visibility = Visibility.Hidden;
            GameTab.Visibility = Visibility.Hidden;
            OptionTab.Visibility = Visibility.Hidden;

            // NS presets leave bootAddr, networkId and chargeUrl empty, so RunNode omits those
            // start arguments. On their load path the buildTime here is replaced by the downloaded
            // one.
            m_chainStartPresetInfo.Add(JalveDor.JalveDorStartPreset.NS_TEST, new JalveDor.JalveDorStartPresetInfo() {
                 game = true
                , rpcPort = 9600
                , bootAddr = ""
                , addrMan = ""
                , createHost = true
                , chargeUrl=""
                , memo= ""
                , networkId=""
                , buildTime = "ns2024-aws1-2"
                , dataPath=""
                ,tcpServerIPPort = ""
                ,explorerUrl = "https://explorer.ns2024.node.example/"
                ,latestNodeVersionUrl = "https://docs-dev.node.example/downloads"
                ,latestNodeVersionFName= "versions.json"
                
            });

            m_chainStartPresetInfo.Add(JalveDor.JalveDorStartPreset.NS_PUBLIC_TEST, new JalveDor.JalveDorStartPresetInfo() {
                game = true
                , rpcPort = 9600
                , bootAddr = ""
                , addrMan = ""
                , createHost = true
                , chargeUrl = ""
                , memo = ""
                , networkId = ""
                , buildTime = "ns2024-aws1-2"
                , dataPath = ""
                , tcpServerIPPort = ""
                , explorerUrl = "https://explorer.ns2024.node.example/"
                , latestNodeVersionUrl = "https://docs.node.example/downloads"
                , latestNodeVersionFName = "versions.json"
            });

            m_chainStartPresetInfo.Add(JalveDor.JalveDorStartPreset.GAMECHAIN_DEV, new JalveDor.JalveDorStartPresetInfo() {
                game = true
                ,rpcPort = 9595
                ,bootAddr = "play.dev.node.example:30803"
                ,addrMan = "play.dev.node.example:8080"
                ,createHost = true
                ,chargeUrl = "http://play.dev.node.example:8080/charge"
                ,memo = "game"
                ,networkId = "60100" 
                ,buildTime = "520" 
                ,dataPath = ""
                ,tcpServerIPPort = "play.dev.node.example:11800"
                ,explorerUrl = "http://play.dev.node.example:8003/"
                ,latestNodeVersionUrl = "https://brisatro-download.node.example/dev"
                ,latestNodeVersionFName = "latest_node_version.json"
            });

            m_chainStartPresetInfo.Add(JalveDor.JalveDorStartPreset.GAMECHAIN_LIVE, new JalveDor.JalveDorStartPresetInfo() {
                 game = true
                ,rpcPort = 9595
                ,bootAddr = "play.live.node.example:30803"
                ,addrMan = "play.live.node.example:8080"
                ,createHost = true
                ,chargeUrl = "http://play.live.node.example:8080/charge"
                ,memo = "game"
                ,networkId = "60100"
                ,buildTime = "1080"
                ,dataPath = ""
                ,tcpServerIPPort = "play.live.node.example:11800"
                ,explorerUrl = "https://play-scan.node.example/"
                ,latestNodeVersionUrl = "https://brisatro-download.node.example/live"
                ,latestNodeVersionFName = "latest_node_version.json"
                
            });

            m_chainStartPresetInfo.Add(JalveDor.JalveDorStartPreset.TESTNET_DEV, new JalveDor.JalveDorStartPresetInfo()
            {
                game = true
                ,rpcPort = 9600
                ,bootAddr = "203.0.113.26:30803"
                ,addrMan = "203.0.113.26:8080"
                ,createHost = true
                ,chargeUrl = "http://203.0.113.26:8080/charge"
                ,memo = "user"
                ,networkId = "60090"
                ,buildTime = "testnet-dev-1"
                ,dataPath = ""
                ,tcpServerIPPort = "203.0.113.26:11800"
                ,explorerUrl = "http://203.0.113.26:8003/"
                ,latestNodeVersionUrl = "http://203.0.113.26/downloads"
                ,latestNodeVersionFName = "versions.json"

            });

            m_chainStartPresetInfo.Add(JalveDor.JalveDorStartPreset.TESTNET, new JalveDor.JalveDorStartPresetInfo()
            {
                 game = true
                ,rpcPort = 9600
                ,bootAddr = "bootnode.testnet.node.example:30803"
                ,addrMan = "nodemon.testnet.node.example:8080"
                ,createHost = true
                ,chargeUrl = "http://faucet.testnet.node.example:8080/charge"
                ,memo = "user"
                ,networkId = "60090"
                ,buildTime = "testnet-1"
                ,dataPath = ""
                ,tcpServerIPPort = "tcpserver.testnet.node.example:11800"
                ,explorerUrl = "https://explorer.testnet.node.example/"
                ,latestNodeVersionUrl = "https://docs.testnet.node.example/downloads"
                ,latestNodeVersionFName = "versions.json"

            });


            m_chainStartPresetInfo.Add(JalveDor.JalveDorStartPreset.TESTNET2_DEV, new JalveDor.JalveDorStartPresetInfo() {
                game = true
                , vmeImport = false
                , rpcPort = 9601
                , bootAddr = "203.0.113.218:30803"
                , addrMan = "203.0.113.218:8080"
                , createHost = true
                , chargeUrl = "http://203.0.113.218:8080/charge"
                , memo = "user"
                , networkId = "60092"
                , buildTime = "testnet2-dev-1"
                , dataPath = ""
                , tcpServerIPPort = "203.0.113.218:11800"
                , explorerUrl = "http://203.0.113.218:8003/"
                , latestNodeVersionUrl = "http://203.0.113.218/downloads"
                , latestNodeVersionFName = "versions.json"

            });

            m_chainStartPresetInfo.Add(JalveDor.JalveDorStartPreset.TESTNET2, new JalveDor.JalveDorStartPresetInfo() { 
                 game = true
                ,vmeImport = false
                ,rpcPort = 9601
                ,bootAddr = "bootnode.testnet2.node.example:30803"
                ,addrMan = "nodemon.testnet2.node.example:8080"
                ,createHost = true
                ,chargeUrl = "http://faucet.testnet2.node.example:8080/charge"
                ,memo = "user"
                ,networkId = "60092"
                ,buildTime = "testnet2-1"
                ,dataPath = ""
                ,tcpServerIPPort = "tcpserver.testnet2.node.example:11800"
                ,explorerUrl = "https://explorer.testnet2.node.example/"
                ,latestNodeVersionUrl = "https://docs.testnet2.node.example/downloads"
                ,latestNodeVersionFName = "versions.json"
            });

            // This choice makes IsNsPreset and IsTestnet2 true and IsGameChainPreset false. It
            // also sets the RPC port to 9601.
            m_locusNodeStartPreset = JalveDor.JalveDorStartPreset.TESTNET2;
        }

        /// <summary>
        /// Picks the notice endpoint for the source fixed below and lets the saved language
        /// override the system one. The check period falls back to 20 when the setting is not
        /// positive. Any failure is only written to the console and leaves noticeChecker null,
        /// which ReleaseSystemResource allows.
        /// </summary>
        private void InitializeNoticeChecker()
        {
            var INTERNAL_NAME = "midaRia";
            var language = WebView2Utilities.LanguageUtil.GetCurrentLanguage(false);
            m_popupNoticeSource = PopupNoticeSource.Live;
            try
            {
                string BaseUri;
                string ApplicationKey;
                string UserKeyForTest;

                if (m_popupNoticeSource == PopupNoticeSource.Dev)
                {
                    INTERNAL_NAME = "midaRia";
                    BaseUri = "https://be-dev.notice.example";
                    ApplicationKey = "<DEV_APPLICATION_KEY>";
                    UserKeyForTest = "<USER_KEY>";
                }
                else
                {
                    INTERNAL_NAME = "midaRia";
                    BaseUri = "https://be.notice.example";
                    ApplicationKey = "<APPLICATION_KEY>";
                    UserKeyForTest = "<USER_KEY>";
                }
                if(App.Settings.Language != null)
                {
                    language = App.Settings.Language;
                }

                // CheckSavedNoticeId is called before Start, so saved notice state is read before
                // polling begins.
                noticeChecker = new WebView2Utilities.NoticeChecker(INTERNAL_NAME, BaseUri, ApplicationKey, UserKeyForTest, language, App.Settings.NoticeCheckPeriod > 0 ? App.Settings.NoticeCheckPeriod : 20);
                noticeChecker.CheckSavedNoticeId();
                noticeChecker.Start();
            }
            catch (Exception error)
            {
                Console.WriteLine("error in notice system initialization: " + error.Message);
            }
        }

        /// <summary>
        /// Starts the notice checker once the window has loaded.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeNoticeChecker();

            var options = new WebView2Utilities.PopupNotice.PopupOptions();
            options.Owner = this;
            options.StartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Shows the notice popup centred on this window.
        /// </summary>
        private void ShowNoticeButton_Click(object sender, RoutedEventArgs e)
        {

            var options = new WebView2Utilities.PopupNotice.PopupOptions()
            {
                Owner = this,
                StartupLocation = WindowStartupLocation.CenterOwner,
            };

            noticePopup.Show(options);
        }

        /// <summary>
        /// Covers six of the eight registered presets. IsGameChainPreset covers the other two, so
        /// for every registered preset exactly one of these two methods returns true.
        /// </summary>
        public bool IsNsPreset()
        {
            if(m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.NS_TEST
                || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.NS_PUBLIC_TEST
                || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.TESTNET_DEV
                || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.TESTNET
                || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.TESTNET2_DEV
                || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.TESTNET2)
            {
                return true;
            }

            return false;
        }

        public bool IsTestnet2()
        {
            if (m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.TESTNET2_DEV
                || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.TESTNET2)
            {
                return true;
            }

            return false;
        }

        public bool IsGameChainPreset()
        {
            if(m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.GAMECHAIN_DEV
                || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.GAMECHAIN_LIVE)
            {
                return true;
            }

            return false;
        }

        private List<string> m_gameProcessNames = new List<string>();

        private Dictionary<JalveDor.JalveDorStartPreset, JalveDor.JalveDorStartPresetInfo> m_chainStartPresetInfo = new Dictionary<JalveDor.JalveDorStartPreset, JalveDor.JalveDorStartPresetInfo>();

        private System.Windows.Threading.DispatcherTimer m_gameProcesCheckTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// True as soon as any listed name has at least one running process. GetProcessesByName
        /// takes the name without .exe. An empty list gives false.
        /// </summary>
        public bool IsGameProcessAlive()
        {            
            bool bGameAlive = false;
            for (int i = 0; i < m_gameProcessNames.Count; i++) {
                var prcee_list = Process.GetProcessesByName(m_gameProcessNames[i]);
                if (prcee_list != null)
                {
                    if (prcee_list.Length >= 1)
                    {
                        bGameAlive = true;
                        break;
                    }
                }
            }

            return bGameAlive;
        }

        /// <summary>
        /// Called only on the game-chain load path, so the list stays empty on NS presets.
        /// </summary>
        private void insertGameProcess()
        {
            m_gameProcessNames.Add("KingdomUnderFire");
        }

        /// <summary>
        /// Null until Window_Loaded looks up the preset. Load code assigns through the returned
        /// reference (buildTime, keystorePwd), and those writes reach the dictionary entry too.
        /// </summary>
        public JalveDor.JalveDorStartPresetInfo GetChainStartPresetInfo()
        {
            return m_statedPresetInfo;
        }

        /// <summary>
        /// Repeating the current state changes nothing.
        /// </summary>
        public void ChangeGamePlayableState(SyncGamePlayableState state)
        {
            if (m_sync_gameplayable_state == state)
            {
                return;
            }

            m_sync_gameplayable_state = state;
        }

        /// <summary>
        /// Treats the screens as laid out left to right in array order, and picks the first one
        /// whose summed right edge reaches the window's centre. With two 1920-wide screens, Left
        /// 2500 and Width 800, the centre is 2900: 1920 is short, 3840 reaches it, so the second
        /// screen's height is used. If no screen matches, MaxHeight is unchanged.
        /// </summary>
        void WindowLocationChanged(object sender, EventArgs e )
        {

            int total_width = 0;
            foreach (System.Windows.Forms.Screen scr in this.screens)
            {
                total_width += scr.WorkingArea.Width;
                if (total_width >= Left + Width / 2)
                {

                    MaxHeight = (scr.WorkingArea.Height - 16);
                    break;
                }
            }
        }

        /// <summary>
        /// A left double-click toggles maximized. A single left press records startPos for a drag,
        /// and a right press opens the system menu at the pointer.
        /// </summary>
        void SystemMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton.ToString() == "Left")
            {

                if (e.ClickCount >= 2)
                {
                
                    this.WindowState = (this.WindowState == WindowState.Normal) ? WindowState.Maximized : WindowState.Normal;
                    return;
                }

                startPos = e.GetPosition(null);

            }
            else if (e.ChangedButton.ToString() == "Right")
            {
                // 윈도우 창의 오른쪽 상단에 마우스 오른쪽 버튼으로 클릭된 좌표를 얻는다.
                System.Windows.Point aPoint = this.PointToScreen(e.GetPosition(this));
                IntPtr windowHandle = new WindowInteropHelper(this).Handle;

                // 윈도우의 시스템 메뉴를 가져온다.
                IntPtr hMenu = GetSystemMenu(windowHandle, false);

                // PopupMenu 방식으로 시스템 메뉴를 출력
                int nResult = TrackPopupMenu(hMenu, 0x0100, (int)aPoint.X, (int)aPoint.Y, 0, windowHandle, IntPtr.Zero);

                // 출력 후 메뉴의 이벤트를 전달
                if (nResult > 0)
                    SendMessage(windowHandle, 0x0112, new IntPtr(nResult), IntPtr.Zero);
            }

        }

        /// <summary>
        /// DragMove works only while the left button is down, which the outer check ensures.
        /// Dragging a maximized window more than 2 px vertically first restores it and places it
        /// centred under the pointer, so the drag continues from there.
        /// </summary>
        void SystemMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    if (Math.Abs(startPos.Y - e.GetPosition(null).Y) > 2)
                    {
                        // 현재 응용 프로그램의 위치 값을 현재 마우스의 왼쪽 버튼이 클릭된 좌표 값으로..
                        Point point = this.PointToScreen(e.GetPosition(null));

                        this.WindowState = WindowState.Normal;

                        // 마우스 왼쪽 버튼이 클릭된 좌표 값을 현재 위치 값으로...
                        this.Left = point.X - (this.ActualWidth / 2);
                        this.Top = point.Y - (TitleBarBorder.ActualHeight / 2);
                    }
                }
                this.DragMove();
            }
        }

        /// <summary>
        /// Goes through Window_Closing. That shows the shutdown prompt unless a forced close is
        /// under way.
        /// </summary>
        private void ClickClose(object sender, RoutedEventArgs e)
        {

            this.Close();
        }

        private void ClickMimimize(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Minimizing hides the window and shows the tray icon instead of a taskbar entry. Only the
        /// tray menu or a double-click brings it back.
        /// </summary>
        void WindowStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                this.MainWindowBorder.BorderThickness = new Thickness(0);
                MainWindowBorder.Margin = new Thickness(7, 7, 7, 0);
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(1);
                MainWindowBorder.Margin = new Thickness(0, 0, 0, 0);
                if (WindowState == WindowState.Minimized)
                {
                    ShowTrayIcon(true);
                    this.Hide();
                    m_IsHide = true;
                }
            }
        }

        /// <summary>
        /// A zero mask is ignored, and so is any platform other than Windows.
        /// </summary>
        private void SetProcessorAffinity(IntPtr affnity)
        {
            if (affnity == System.IntPtr.Zero)
            {
                return;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.GetCurrentProcess().ProcessorAffinity = affnity;
            }
        }

        /// <summary>
        /// Builds a mask with the low coreCount bits set, so 3 gives 0b111 = 7, meaning CPUs 0 to
        /// 2. A count of zero or less, or above the machine's processor count, is ignored. The mask
        /// is not written again if it already matches.
        /// </summary>
        private void SetProcessorAffinity(int coreCount)
        {
            if (coreCount <= 0 || coreCount > Environment.ProcessorCount)
            {
                return;
            }

            int mask = 0;

            for (var i = 0; i < coreCount; i++)
            {
                mask |= (1 << i);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                IntPtr processorAffinity = new IntPtr(mask);

                // 설정하려는 프로세스 어피니티가 현재 프로세스 어피니티와 동일하다면 다시 설정하지 말자.
                //
                if (Process.GetCurrentProcess().ProcessorAffinity == processorAffinity)
                {
                    return;
                }

                Process.GetCurrentProcess().ProcessorAffinity = processorAffinity;
            }
        }

        private long m_dealyReverProcessAffnityTick = 0;


        /// <summary>
        /// Only records a deadline. NodeStateMachineTimerProc checks it once a second, so the
        /// revert can come up to about a second after ms has passed.
        /// </summary>
        public void DelayReverStartProcessAffnity(long ms)
        {
            m_dealyReverProcessAffnityTick = Environment.TickCount64 + ms;
        }
        /// <summary>
        /// Restores the affinity captured at load. It does nothing if none was captured or it is
        /// already current.
        /// </summary>
        private void RevertStartProcessAffnity()
        {
            if (m_startProcessAffinity == IntPtr.Zero)
            {
                return;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // 설정하려는 프로세스 어피니티가 현재 프로세스 어피니티와 동일하다면 다시 설정하지 말자.
                //
                if (Process.GetCurrentProcess().ProcessorAffinity == m_startProcessAffinity)
                {
                    return;
                }
            }

            SetProcessorAffinity(m_startProcessAffinity);
        }

        /// <summary>
        /// Steps run in a fixed order. The preset is looked up first because nearly everything
        /// reads it, then the single-instance mutex, then the command line, version checks and
        /// keystore prompt. Only after those come the state machine, the node thread and the
        /// timers. Every early return closes the window before the node starts.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // An unknown preset closes at once. m_CreateNewMutex stays false, so Window_Closing
            // neither prompts nor stops a node.
            if (!m_chainStartPresetInfo.ContainsKey(m_locusNodeStartPreset))
            {
                m_CreateNewMutex = false;
                this.Close();
                return;
            }

            m_statedPresetInfo = m_chainStartPresetInfo[m_locusNodeStartPreset];

            // Initially owned named mutex. A second instance gets createdNew false and closes, and
            // its Window_Closing leaves the first instance's node alone.
            m_CreateNameMutex = new Mutex(true, "JalveDor", out m_CreateNewMutex);
            if (m_CreateNewMutex == false)
            {
                this.Close();
                return;
            }

            // Captured before the hide argument can narrow the affinity, so
            // RevertStartProcessAffnity can restore the original mask.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                m_startProcessAffinity = Process.GetCurrentProcess().ProcessorAffinity;
            }

            string[] commandLines = System.Environment.GetCommandLineArgs();
            if (commandLines != null)
            {
                foreach (string cmd in commandLines)
                {
                    // A hide argument marks a game-launched start. It pins the process to CPU 0
                    // and switches to GameExcute, which starts hidden, skips the update prompts
                    // and the 2-minute version timer, and changes how quit messages are handled.
                    if (cmd == "hide")
                    {
                        SetProcessorAffinity(1);
                        m_processExcuteType = ProcessExcuteType.GameExcute;
                    }
                }
            }

            ServicePointManager.DefaultConnectionLimit = 4;
            System.Diagnostics.Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
            Application.Current.DispatcherUnhandledException += UnHandledException;

            // Every later relative path (options.txt, the logs, the monitor page, the images and
            // download.temp) resolves against the exe's folder. Only DirectoryNotFoundException is
            // caught here.
            string exeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            try { Directory.SetCurrentDirectory(exeDir); } catch (System.IO.DirectoryNotFoundException error) { System.Windows.MessageBox.Show(error.Message); }

            if (IsGameChainPreset())
            {
                m_title = "GalnoZo";
            }
            this.label_AppName.Content = m_title;

            // Builds a file URI to the local monitor page. Its NavigationCompleted handler sends
            // the first payload and starts the 3 s post timer.
            string monitorPath = Path.Combine(Environment.CurrentDirectory, Path.Combine("monitor", "index.html"));
            string address = "file:\\" + monitorPath;
            nodeMonitoWebView.Source = new Uri(address, UriKind.Absolute);
            nodeMonitoWebView.NavigationCompleted += onNavigationComplete;

            load_Options();

            m_ImageSourceBrisatro_Small = new BitmapImage(new Uri(@"images/matching/image_small_brisatro01.png", UriKind.Relative));
            m_ImageSourceDerby_Small = new BitmapImage(new Uri(@"images/matching/image_small_derby01.png", UriKind.Relative));
            m_ImageSourceFort_Small = new BitmapImage(new Uri(@"images/matching/image_small_fort01.png", UriKind.Relative));

            // Hooks WndProc on the main window's HWND so custom window messages reach this window.
            System.Windows.Window window = Application.Current.MainWindow;
            this.hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            this.hwndSource.AddHook(WndProc);

            m_OptionGamePathTextBox["BRISATRO"] = textBox_GamePath_BRISATRO;
            m_OptionGamePathTextBox["WinDerby"] = textBox_GamePath_WinDerby;
            m_OptionGamePathTextBox["Fortress"] = textBox_GamePath_Fortress;
            textBox_BootNodeIP.Text = "";

            // Shows only the host part of bootAddr, for example nodehost:30803 gives nodehost. A
            // colon at index 0 or 1, or no colon at all, leaves the box empty.
            if (GetChainStartPresetInfo().bootAddr.Length > 0)
            {
                string ip = "";
                int sep = GetChainStartPresetInfo().bootAddr.IndexOf(":");
                if (sep > 1)
                {
                    ip = GetChainStartPresetInfo().bootAddr.Substring(0, sep);
                }
                textBox_BootNodeIP.Text = ip;
            }
            // GameManager may load saved option values here. The lines after it still force node
            // autostart on and lock the checkbox, so NodeStart below always runs.
            m_GameManager.LoadGameNodeOption(checkBox_winBootStart, checkBox_nodeAutoStart, textBox_BootNodeIP, m_OptionGamePathTextBox);

            comboBox_Game.SelectedIndex = 0;
            checkBox_NodeMessage.IsChecked = true;
            checkBox_RecvTxMessage.IsChecked = true;
            checkBox_nodeAutoStart.IsChecked = true;
            checkBox_nodeAutoStart.IsEnabled = false;
            metroTabControl_Menu.SelectedIndex = 3;
            listView_Match.ItemsSource = m_GameManager.m_ListViewInfo;


            //---------------------------

            JalveDor.JalveDorStartPresetInfo INFO = GetChainStartPresetInfo();

            // Replaces lcnode.dll when its hash differs from the published one. When that happens,
            // the NS checker refreshes its stored DLL hash, and the flag later feeds
            // CompareSavedVersionAndDownloadVerssion.
            lcnode_dll_updated = UpdateGamechain(INFO.latestNodeVersionUrl, INFO.latestNodeVersionFName);

            if (lcnode_dll_updated)
            {
                m_get_latest_node_version_ns.UpdateNodeDLLHash();
            }

         

            //---------------------------

            SetNotifyicon();

            UpdateJoinGameButton();

            textBox_TagName.Text = "game";

            // Deletes last run's log and backup, so the log file that timer1_Tick may upload holds
            // only this run.
            if (m_LogFileBackupPath != string.Empty)
            {
                FileInfo m_logFileInfo = new FileInfo(m_LogFileBackupPath);
                if (m_logFileInfo.Exists)
                {
                    m_logFileInfo.Delete();
                }
            }

            if (m_LogFilePath != null)
            {
                FileInfo m_logFileInfo = new FileInfo(m_LogFilePath);
                if (m_logFileInfo.Exists)
                {
                    File.Delete(m_LogFilePath);
                }
            }

            removeSubscribeCallbackLog();

            // A game-launched start stays in the tray and shows no balloon tip.
            if (m_processExcuteType == ProcessExcuteType.GameExcute)
            {
                m_IsHide = true;
                this.Hide();
                ShowTrayIcon(true, false);
            }

            m_locusRpc = new LocusRpc();
            m_nodeStartTimeUTC = DateTime.UtcNow;

            m_nodeDllCompare = NODE_DLL_COMPARE.Equal;
            // NS presets use the RPC port on loopback, for example 9601 for TESTNET2. Setting the
            // game-chain checker to null makes the null-conditional calls in RecvClientMessage do
            // nothing.
            if (IsNsPreset())
            {
                m_get_latest_node_version = null;
                NodeManager.RPC_URL = string.Format("http://127.0.0.1:{0}", this.GetChainStartPresetInfo().rpcPort);


                LocusRpc.instance.SetWriteLog();

                if (this.GetChainStartPresetInfo().latestNodeVersionUrl.Length > 0)
                {
                    // A failed version download closes the window. A compare result of Equal means
                    // the node cannot run, so the user is told to update and the window closes.
                    m_nodeDllCompare = NODE_DLL_COMPARE.NotEqual;

                    m_get_latest_node_version_ns.SetUrl(this.GetChainStartPresetInfo().latestNodeVersionUrl);
                    m_get_latest_node_version_ns.SetLatestFName(this.GetChainStartPresetInfo().latestNodeVersionFName);
                    m_get_latest_node_version_ns.load_save_version();
                    m_get_latest_node_version_ns.DownloadNewNodeVersionInfo();
                    if (m_get_latest_node_version_ns.LatestNodeVerionUpdateError != NODE_VERSION_UPDATE_ERROR.NO_ERROR)
                    {
                        m_CloseWindowForced = true;
                        Close();
                        return;
                    }
                    m_nodeDllCompare = m_get_latest_node_version_ns.GetNodeDllCompare();
                    if (m_nodeDllCompare == NODE_DLL_COMPARE.Equal)
                    {
                        MessageBox.Show("JalveDor has been updated.\nPlease update the latest version and run again.");
                        m_CloseWindowForced = true;
                        Close();
                        return;
                    }

                    bool do_delete_node_db = false;
                    // NO_UPDATE only saves the version info. FORCE_UPDATE also wipes the node DB
                    // and host account files. SELECT_UPDATE asks the user: Yes wipes, No closes.
                    // Any other value falls through without saving.
                    NODE_UPDATE_STATE node_update_state = m_get_latest_node_version_ns.CompareSavedVersionAndDownloadVerssion(lcnode_dll_updated);
                    switch (node_update_state)
                    {
                        case NODE_UPDATE_STATE.NO_UPDATE:
                            m_get_latest_node_version_ns.SaveRecentltyDownloadVersionInfo();
                            break;
                        case NODE_UPDATE_STATE.FORCE_UPDATE:
                            m_get_latest_node_version_ns.SaveRecentltyDownloadVersionInfo();
                            do_delete_node_db = true;
                            break;
                        case NODE_UPDATE_STATE.SELECT_UPDATE:
                            {
                                if (MessageBox.Show("JalveDor has been restarted\n. Would you like to start new account?", "YesOrNo", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    do_delete_node_db = true;
                                }
                                else
                                {
                                    m_CloseWindowForced = true;
                                    Close();
                                    return;
                                }
                            }
                            break;
                    }

                    if (do_delete_node_db == true)
                    {
                        m_get_latest_node_version_ns.DeleteNodeDB();
                        m_get_latest_node_version_ns.DeleteHostAccountFiles();
                        m_get_latest_node_version_ns.SaveRecentltyDownloadVersionInfo();
                    }


                    // The downloaded build time is required. It replaces the preset value so
                    // RunNode passes it to the node.
                    var g_buildTime = m_get_latest_node_version_ns.GetBuildTime();
                    if (g_buildTime == string.Empty || g_buildTime.Length == 0)
                    {
                        m_CloseWindowForced = true;
                        Close();
                        return;
                    }

                    GetChainStartPresetInfo().buildTime = g_buildTime;
                }
            }
            else if (IsGameChainPreset())
            {
                // Registers the game executable to watch, then runs the same download-and-compare
                // steps as the NS path. The compare and reset prompts run only when the node was
                // started normally, but a build time is required in both modes.
                insertGameProcess();

                m_nodeDllCompare = NODE_DLL_COMPARE.NotEqual;

                m_get_latest_node_version.SetUrl(this.GetChainStartPresetInfo().latestNodeVersionUrl);
                m_get_latest_node_version.SetLatestFName(this.GetChainStartPresetInfo().latestNodeVersionFName);
                m_get_latest_node_version.load_save_version();
                m_get_latest_node_version.DownloadNewNodeVersionInfo();
                if (m_get_latest_node_version.LatestNodeVerionUpdateError!= NODE_VERSION_UPDATE_ERROR.NO_ERROR)
                {
                    m_CloseWindowForced = true;
                    Close();
                    return;
                }

                m_nodeDllCompare = m_get_latest_node_version.GetNodeDllCompare();

                if (m_processExcuteType == ProcessExcuteType.Default)
                {
                    if (m_nodeDllCompare == NODE_DLL_COMPARE.Equal)
                    {
                        System.Windows.MessageBox.Show("GalnoZo has been updated.\nPlease update the latest version and run again.");
                        m_CloseWindowForced = true;
                        Close();
                        return;
                    }

                    bool do_delete_node_db = false;
                    NODE_UPDATE_STATE node_update_state = m_get_latest_node_version.CompareSavedVersionAndDownloadVerssion();
                    switch (node_update_state)
                    {
                        case NODE_UPDATE_STATE.NO_UPDATE:
                            m_get_latest_node_version.SaveRecentltyDownloadVersionInfo();
                            break;
                        case NODE_UPDATE_STATE.FORCE_UPDATE:
                            m_get_latest_node_version.SaveRecentltyDownloadVersionInfo();
                            do_delete_node_db = true;
                            break;
                        case NODE_UPDATE_STATE.SELECT_UPDATE:
                            {
                                if (MessageBox.Show("The network has been restarted\n. Multiplay is no longer possible with exisiting account.\n Would you like to start new account?", "YesOrNo", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    do_delete_node_db = true;
                                }
                                else
                                {
                                    m_CloseWindowForced = true;
                                    Close();
                                    return;
                                }
                            }
                            break;
                    }

                    if (do_delete_node_db == true)
                    {
                        m_get_latest_node_version.DeleteNodeDB();
                        m_get_latest_node_version.DeleteHostAccountFiles();
                        m_get_latest_node_version.SaveRecentltyDownloadVersionInfo();
                    }
                }

                var buildTime = m_get_latest_node_version.GetBuildTime();
                if(buildTime ==  string.Empty || buildTime.Length == 0)
                {
                    m_CloseWindowForced = true;
                    Close();
                    return;
                }

                GetChainStartPresetInfo().buildTime = buildTime;


                // An empty subscribe account leaves BrisatroSubscribe unchanged.
                string sa_account = m_get_latest_node_version.GetGameSubscribeAccount();
                if(sa_account != string.Empty && sa_account.Length > 0)
                {
                    BrisatroSubscribe.instance.SetSAAccount(sa_account);
                }

                // Every 1.5 s onGameProcessCheck decides whether the node should close after the
                // game exits. The 2-minute version poll runs only in Default mode.
                m_gameProcesCheckTimer.Interval = TimeSpan.FromMilliseconds(1500);
                m_gameProcesCheckTimer.Tick += onGameProcessCheck;
                m_gameProcesCheckTimer.Start();

                if (m_processExcuteType == ProcessExcuteType.Default)
                {
                    m_nodeVersionUpdateTimer.Interval = TimeSpan.FromMinutes(2);
                    m_nodeVersionUpdateTimer.Tick += onNodeVersionUpdate;               
                    m_nodeVersionUpdateTimer.Start();
                }
            }

            // Testnet2 needs a keystore password. With no host keystore file the user sets a new
            // one; otherwise the user confirms the existing one. Cancel closes the window. RunNode
            // reads the password from the preset.
            if (IsTestnet2())
            {
                if (m_get_latest_node_version_ns.ExistsHostKeysotreFile() == false)
                {
                    KeystorePwdForm keystoreForm = new KeystorePwdForm();
                    if (keystoreForm.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                    {
                        m_CloseWindowForced = true;
                        Close();
                        return;
                    }

                    GetChainStartPresetInfo().keystorePwd = keystoreForm.GetKestorePwd();
                }
                else
                {
                    KeystorePwdConfirmForm keystoreForm = new KeystorePwdConfirmForm();
                    if (keystoreForm.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                    {
                        m_CloseWindowForced = true;
                        Close();
                        return;
                    }

                    GetChainStartPresetInfo().keystorePwd = keystoreForm.GetKestorePwd();
                }
            }


            // The state machine must exist before NodeStart, which resets its states, and before
            // the 1 s timer starts calling update. The Thread object must exist before NodeStart
            // checks IsAlive.
            SetMatchTextBox(null);
            m_state_machine = new StateMachine<MainWindow>(this);
            m_NodeThread = new Thread(RunNode);
            if (checkBox_nodeAutoStart.IsChecked == true)
            {
                NodeStart();
            }
            // NodeStart has already started m_Timer, but the dispatcher cannot raise Tick until
            // this method returns, so attaching the handler here still catches the first tick.
            m_Timer.Interval = TimeSpan.FromMilliseconds(100);
            m_Timer.Tick += new EventHandler(timer1_Tick);
            m_NodeStateMachineTimer.Interval = TimeSpan.FromMilliseconds(1000);
            m_NodeStateMachineTimer.Tick += new EventHandler(NodeStateMachineTimerProc);
            m_NodeStateMachineTimer.Start();



            // Map names embed the port, for example {port}_RecvLocusShadredMemory, so each side of
            // a port gets a distinct name.
            m_RecvSharedMemory.Add(Option.DEV_SERVER_PORT, new SharedMemory(mShareMemorySize, string.Format("{0}_RecvLocusShadredMemory", Option.DEV_SERVER_PORT)));
            m_SendSharedMemory.Add(Option.DEV_SERVER_PORT, new SharedMemory(mShareMemorySize, string.Format("{0}_SendLocusShadredMemory", Option.DEV_SERVER_PORT)));

            m_GameManager.m_mainWindow = this;
            this.metroButton_StartNode.Visibility = System.Windows.Visibility.Hidden;
            this.metroButton_OpenAccount.Visibility = System.Windows.Visibility.Hidden;
            ImageCpuUsage.Visibility = System.Windows.Visibility.Visible;
            ImageMemUsage.Visibility = System.Windows.Visibility.Visible;
            ImageStorageUsage.Visibility = System.Windows.Visibility.Visible;
            label_cpuUsage.Visibility = System.Windows.Visibility.Visible;
            label_memoryUsage.Visibility = System.Windows.Visibility.Visible;
            label_storageUsage.Visibility = System.Windows.Visibility.Visible;



            if (IsGameChainPreset())
            {
                OptionTab.Visibility = System.Windows.Visibility.Visible;
            }

            // The explorer link is shown only when the preset has a URL. Clicks go to
            // RequestExplorerNavigate.
            this.explorerHyperLink.Inlines.Clear();
            if (this.GetChainStartPresetInfo().explorerUrl != string.Empty)
            {
                this.explorerHyperLink.Inlines.Add(this.GetChainStartPresetInfo().explorerUrl);
                this.explorerHyperLink.NavigateUri = new Uri(this.GetChainStartPresetInfo().explorerUrl);
                this.explorerHyperLink.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(RequestExplorerNavigate);
            }

            this.setCpuUsage(0);
            this.setMemoryUsage(0);
            this.setStorageUsage(0);

            // Resource sampling starts now. The round-change and guest-alarm handlers are
            // attached, but their pollers start only after timer1_Tick obtains the genesis
            // account.
            m_localNodeInfomation.OnNodeResourceUsage += new JalveDor.LocalNodeInformation.NodeResourceUsageHandler(this.OnNodeResourceUsage);
            m_localNodeInfomation.Start();

            m_roundChange.OnNodeStatus += new JalveDor.LocusRoundChange.GetNodeStatus(this.OnNodeStatus);
            m_roundChange.OnRoundChange += new JalveDor.LocusRoundChange.LocusRoundChangeHandler(this.OnRoundChange);

            m_guesetAddAlarm.OnGuesetAdd += new JalveDor.LocusGuestAddAlarm.LocusGuestAddHandler(this.OnGuestAdd);

            m_postWebMessageTimer.Interval = TimeSpan.FromSeconds(3);
            m_postWebMessageTimer.Tick += new EventHandler(onWebPostMessageTimer);


            initPayload();

         
            // RecvClientMessage reports this flag for LOCUS_MSG_LOAD_COMPLETE. Any early return
            // above leaves it false.
            m_bLoadWindowComplete = true;
        }

        /// <summary>
        /// Sets the static buildTime and networkID from the downloaded info even when the update
        /// check fails. If the local lcnode hash differs from the published one, it downloads the
        /// archive into download.temp, extracts only lcnode.dll and removes the temp file. Returns
        /// true only when the extraction succeeded. Matching hashes return false without
        /// downloading.
        /// </summary>
        private bool UpdateGamechain(System.String versionURL, System.String versionFileName)
        {
            bool UpdateState = false;

            common.SetDownloadInfo(versionURL, versionFileName);

            common.NodeVersion lastestVersion;

            bool result = LauncherFunction.IsUpdateNodeInfo(out lastestVersion, save_downloaded_version_file);
            if ((lastestVersion?.BuildTime != null))
            {
                buildTime = lastestVersion.BuildTime.ToString();
                networkID = lastestVersion.NetworkID;
            }

            if (result == false || lastestVersion == null)
            {
                return false;
            }

            Telrelix.Launcher.AutoUpdate.MessageWindow progressWindow = null;
            progressWindow = Telrelix.Launcher.AutoUpdate.MessageWindow.ShowMessage("Updating Gamechain...\nPlease wait a moment.", this);
            try
            {
                if (common.GetFileHash(common.lcnodeFile) != lastestVersion.NodeHash)
                {
                    common.DownloadClsss info = new common.DownloadClsss(lastestVersion.DownloadURL, Path.GetFullPath("download.temp"));
                    // Blocks the UI thread until the download finishes. A failed download is
                    // detected through info.exception just below.
                    common.TaskDownLoad(info).Wait();

                    if (info.exception != null)
                    {
                        // This return still runs the finally block, so the progress window closes.
                        return false;
                    }

                    string[] extractFilter = { "lcnode.dll" };

                    if (common.ExtractToDirectory(info.DestPath, ".\\", true, extractFilter) == true)
                    {
                        UpdateState = true;
                    }

                    if (System.IO.File.Exists(Path.GetFullPath("download.temp")))
                    {
                        try
                        {
                            System.IO.File.Delete(Path.GetFullPath("download.temp"));
                        }
                        catch (IOException)
                        {                           
                        }
                    }

                    // Deletes the newly downloaded version file, and first copies it over the
                    // current one when save_downloaded_version_file is set.
                    SafeMoveWithOverwrite(common.newNodeVersionFile, common.nodeVersionFile);
                }
            }
            finally
            {
                if (progressWindow != null)
                {
                    Application.Current.Dispatcher.Invoke(() => {
                        progressWindow.Close();
                    });
                }
            }
            return UpdateState;
        }
              
        /// <summary>
        /// With save_downloaded_version_file true, the source is copied to a temp file and then
        /// over the destination. Either way the source is deleted. GetTempFileName creates the temp
        /// file even when no copy happens, so the finally block removes it. An IOException is
        /// rethrown unchanged.
        /// </summary>
        static void SafeMoveWithOverwrite(string sourceFileName, string destFileName)
        {
            string tempFileName = Path.GetTempFileName();
            try
            {
                if (save_downloaded_version_file)
                {
                    File.Copy(sourceFileName, tempFileName, true);
                    File.Copy(tempFileName, destFileName, true);
                }
                File.Delete(sourceFileName);
            }
            catch (IOException)
            {
                throw;
            }
            finally
            {
                if (File.Exists(tempFileName))
                {
                    try { File.Delete(tempFileName); } catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// Runs only on game-chain presets. Once no game process is found, a normal start closes
        /// only if a node update is pending. A game-launched start closes on the first tick without
        /// a game, including a tick right after startup.
        /// </summary>
        private void onGameProcessCheck(object sender, EventArgs e) {
            if(this.m_CloseWindowForced == true)
            {
                return;
            }

            if(this.IsGameProcessAlive() == true)
            {
                return;
            }

            if (m_processExcuteType == ProcessExcuteType.Default)
            {
                if (m_node_version_update == true)
                {
                    if (this.m_CloseWindowForced == true)
                    {
                        return;
                    }

                    this.m_CloseWindowForced = true;
                    this.Close();
                    return;
                }
                return;
            }

            if (this.m_CloseWindowForced == true)
            {
                return;
            }

            this.m_CloseWindowForced = true;
            this.Close();
            return;
        }

        


        /// <summary>
        /// Runs every 2 minutes in Default mode. A failed download waits for the next tick. Any
        /// state other than NO_UPDATE sets m_node_version_update. The window closes now if no game
        /// runs, or later through onGameProcessCheck.
        /// </summary>
        private void onNodeVersionUpdate(object sender, EventArgs e)
        {
            m_get_latest_node_version.DownloadNewNodeVersionInfo();
            if(m_get_latest_node_version.LatestNodeVerionUpdateError != NODE_VERSION_UPDATE_ERROR.NO_ERROR)
            {
                return;
            }

            var node_state = m_get_latest_node_version.CompareSavedVersionAndDownloadVerssion();
            if (node_state != NODE_UPDATE_STATE.NO_UPDATE)
            {
                m_node_version_update = true;

                if (this.IsGameProcessAlive() == true)
                {
                    //
                    // 게임 실행 중에는 종료하지 않고, 사용자의 종료 명령을 받으며, 이때 node_version_update flag를 확인하여 재기동한다.
                    //
                    return;
                }

                m_CloseWindowForced = true;
                Close();
            }
        }


        void OnNodeResourceUsage(JalveDor.ResourceUsage usage)
        {
            this.setCpuUsage(usage.cpu);
            this.setMemoryUsage(usage.memory);
            this.setStorageUsage(usage.storage);
        }

        DateTime m_nodeStartTimeUTC;
     
        /// <summary>
        /// Sends the first payload right away and then lets the 3 s timer repeat it. The uptime
        /// field receives the node start time as Unix milliseconds, a timestamp rather than a
        /// duration. DevTools and browser accelerator keys are turned off after the page loads.
        /// </summary>
        void onNavigationComplete(Object o, CoreWebView2NavigationCompletedEventArgs arg)
        {

            m_payload.SetUpTime(TimeUtil.timestamp(m_nodeStartTimeUTC));

            m_payload.SetChartData(m_localNodeInfomation.getGraphData());
            postWebMessage(ref m_payload);
            m_postWebMessageTimer.Start();

            nodeMonitoWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            nodeMonitoWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        }

        /// <summary>
        /// Gives every field a value before the first node status arrives, using -1 for the shard
        /// id and total shard.
        /// </summary>
        void initPayload()
        {
            m_payload.SetAccounts(0);
            m_payload.SetRS(0);
            m_payload.SetWRS(0);
            m_payload.SetShardId(-1);
            m_payload.SetInterPeerCount(0);
            m_payload.SetIntraPeerCount(0);
            m_payload.SetTotalHeight("0");
            m_payload.SetRound(0);
            m_payload.SetPruneRound(0);
            m_payload.SetTotalShard(-1);
            m_payload.SetBalance("0");
            m_payload.SetUnactBalance("0");
            BigInteger lk = BigInteger.Zero;
            m_payload.SetLockBalance(lk);
            m_payload.SetTxChainHeight(0);
            m_payload.SetIncentive(ref lk);
        }

        /// <summary>
        /// Only the chart is refreshed here. CaculatetHostInsentive updates the other fields when a
        /// status arrives.
        /// </summary>
        void onWebPostMessageTimer(object sender, EventArgs e)
        {
            m_payload.SetChartData(m_localNodeInfomation.getGraphData());
            postWebMessage(ref m_payload);
        }

        /// <summary>
        /// If CoreWebView2 is not ready or posting fails, the exception is swallowed and the next
        /// timer tick tries again.
        /// </summary>
        void postWebMessage(ref PayLoad payload)
        {
            String message = payload.ToString();

            try { 
                nodeMonitoWebView.CoreWebView2.PostWebMessageAsString(message);
            }
            catch (Exception)
            {

            }
        }


        private int m_guestCount = 0;
        /// <summary>
        /// A null Accounts array counts as zero guests. The payload reports 1 + m_guestCount
        /// accounts.
        /// </summary>
        void OnGuestAdd(LocusRpc.GetGuestInfoResult guestInfo)
        {
            if(guestInfo.Accounts == null)
            {
                m_guestCount = 0;
                return;
            }

            m_guestCount = guestInfo.Accounts.Length;
        }

        private LocusRpc.GetNodeStatusResult m_latestNodeStatus = null;
        private LocusRpc.AccountDetail m_previousHostDetail = null;
        private bool m_requestHostAccoutDetail = false;
        /// <summary>
        /// Maps the node's SyncState text to 3 for sync complete or stable, and to 1 for anything
        /// else. SetNodeState runs only on a change, then the payload is refreshed.
        /// </summary>
        void OnNodeStatus(LocusRpc.GetNodeStatusResult status)
        {

            m_latestNodeStatus = status;
            if (m_GameManager.m_HostAccount != status.Host)
            {
                m_GameManager.m_HostAccount = status.Host;
                this.label_HostAccount.Text = "Host ID : " + m_GameManager.m_HostAccount;
            }

            int node_status = 1;
            if(status.SyncState== "NODE_STATE_SYNC_COMPLETE" || status.SyncState== "NODE_STATE_STABLE")
            {
                node_status = 3;
            }

            if (m_NodeState != node_status)
            {
                SetNodeState(node_status);
            }

            CaculatetHostInsentive();
        }

        void OnRoundChange(uint previousRound, LocusRpc.GetNodeStatusResult status) {
        }

        /// <summary>
        /// Keeps one account-detail request in flight; m_requestHostAccoutDetail is cleared in the
        /// callback. An error leaves the payload unchanged. On success it fills the payload from
        /// m_latestNodeStatus as it stands when the callback runs, which can be newer than the
        /// status that triggered the request.
        /// </summary>
        private void CaculatetHostInsentive()
        {
            if(m_requestHostAccoutDetail == true)
            {
                return;
            }

            m_requestHostAccoutDetail = true;

            LocusRpc.instance.GetAccountDetail(m_latestNodeStatus.Host, (LocusRpc.AccountDetail accountDetail, int errcode, string errMsg)=> {
                m_requestHostAccoutDetail = false;
                if (errcode != 0)
                {
                    return;
                }

                m_payload.SetAccounts(1 + m_guestCount);
                m_payload.SetRS(m_latestNodeStatus.RsNextRound);
                m_payload.SetWRS(m_latestNodeStatus.WrsNextRound);
                m_payload.SetShardId(m_latestNodeStatus.ShardID);
                m_payload.SetInterPeerCount(m_latestNodeStatus.InterPeerCount);
                m_payload.SetIntraPeerCount(m_latestNodeStatus.IntraPeerCount);
                m_payload.SetTotalHeight(m_latestNodeStatus.TotalHeight);
                m_payload.SetRound(m_latestNodeStatus.Round);
                m_payload.SetPruneRound(m_latestNodeStatus.PrunedRound);
                m_payload.SetTotalShard(m_latestNodeStatus.TotalShard);
                m_payload.SetBalance(accountDetail.Balance);
                m_payload.SetUnactBalance(accountDetail.UnactBalance);
                m_payload.SetLockBalance(accountDetail.LockBalance);
                m_payload.SetTxChainHeight(accountDetail.TxChainHeight);
                m_payload.SetIncentive(ref m_hostIncentive);

                if (m_previousHostDetail == null)
                {
                    m_previousHostDetail = accountDetail;
                    return;
                }

                m_previousHostDetail = accountDetail;
            });

           
        }

        /// <summary>
        /// Clamps to 0–100 and shows one decimal, for example 37.24 becomes CPU: 37.2%.
        /// </summary>
        void setCpuUsage(double value)
        {
            if (value >= 100)
            {
                value = 100;
            }

            if(value <= 0)
            {
                value = 0;
            }

            String displayText = String.Format("CPU: {0:0.0}%", value);
            this.label_cpuUsage.Text = displayText;
        }

        /// <summary>
        /// Shows GB at 1073741824 bytes (2^30) or more, otherwise MB (2^20). For example 1610612736
        /// becomes 1.5GB and 536870912 becomes 512.0MB.
        /// </summary>
        void setMemoryUsage(long value)
        {
            String displayText = String.Empty;
            if (value >= 1073741824L)
            {
                displayText = String.Format("Memory: {0:0.0}GB", value / 1073741824d);
            }
            else
            {
                displayText = String.Format("Memory: {0:0.0}MB", value / 1048576d);
            }
            this.label_memoryUsage.Text = displayText;
        }

        /// <summary>
        /// Same thresholds and format as setMemoryUsage, but for a double byte count.
        /// </summary>
        void setStorageUsage(double value)
        {
            String displayText = String.Empty;
            if (value >= 1073741824d)
            {
                displayText = String.Format("Storage: {0:0.0}GB", value / 1073741824d);
            }
            else
            {
                displayText = String.Format("Storage: {0:0.0}MB", value / 1048576d);
            }
            this.label_storageUsage.Text = displayText;
        }


        /// <summary>
        /// The icon loads only on Windows, and a load error is shown in a message box. Quit goes
        /// through Window_Closing and its prompt. Double-click uses m_IsHide to toggle between
        /// shown and hidden.
        /// </summary>
        private void SetNotifyicon()
        {

            if (OperatingSystem.IsWindows())
            {

                var resourceStream = Application.GetResourceStream(new Uri("pack://application:,,,/images/jalvedor.ico"));
                if (resourceStream != null)
                {
                    var stream = resourceStream.Stream;
                    if (stream != null)
                    {
                        try
                        {
                            notifyIcon_node.Icon = new System.Drawing.Icon(stream);
                        }
                        catch (Exception error)
                        {
                            MessageBox.Show(error.Message);
                        }
                    }
                }
            }

            notifyIcon_node.Text = "Locus Node";
            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            System.Windows.Forms.ToolStripMenuItem showMenuItem = new System.Windows.Forms.ToolStripMenuItem() { Text = "Open" };
            System.Windows.Forms.ToolStripMenuItem closeMenuItem = new System.Windows.Forms.ToolStripMenuItem() { Text = "Quit" };

            showMenuItem.Click += (object click, EventArgs e) =>
            {
                ShowTrayIcon(false);
                Show();
                WindowState = WindowState.Normal;
                m_IsHide = false;
            };
            
            closeMenuItem.Click += (object click, EventArgs e) =>
            {
                this.Close();
            };

            menu.Items.Add(showMenuItem);
            menu.Items.Add(closeMenuItem);
            notifyIcon_node.ContextMenuStrip = menu;

            notifyIcon_node.DoubleClick += (object? sender, EventArgs eventArgs) =>
            {
                if (m_IsHide == true)
                {
                    ShowTrayIcon(false);
                    Show();
                    WindowState = WindowState.Normal;
                    m_IsHide = false;
                }
                else
                {
                    ShowTrayIcon(true);
                    this.Hide();
                    WindowState = WindowState.Normal;
                    m_IsHide = true;
                }
            };
        }

        void ShowTrayIcon(bool enabled)
        {
            ShowTrayIcon(enabled, true);
        }

        /// <summary>
        /// Turning the icon off also puts the window back on the taskbar. The balloon tip shows
        /// only when bShowTip is set.
        /// </summary>
        void ShowTrayIcon(bool enabled, bool bShowTip)
        {
            if (enabled)
            {
                notifyIcon_node.Visible = true;
                notifyIcon_node.BalloonTipTitle = m_title;
                notifyIcon_node.BalloonTipText = "The node is running";
                if (bShowTip)
                {
                    notifyIcon_node.ShowBalloonTip(1);
                }
            }
            else
            {
                notifyIcon_node.Visible = false;
                ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// Makes the tray icon visible if needed and shows the Ready to GamePlay tip.
        /// </summary>
        public void ShowReadyToGamePlay()
        {
            if (notifyIcon_node.Visible == false)
            {
                notifyIcon_node.Visible = true;
            }
                      
            notifyIcon_node.BalloonTipTitle = m_title;
            notifyIcon_node.BalloonTipText = "Ready to GamePlay";              
            notifyIcon_node.ShowBalloonTip(1);            
        }

        /// <summary>
        /// Resets every per-run flag, counter and the host-account check before starting. The
        /// thread starts only if it is not alive and the DLL compare is not Equal. The state
        /// machine is cleared, then given the global and stable-check states only on game-chain
        /// presets.
        /// </summary>
        void NodeStart()
        {
            m_requestGenesisAccount = false;
            m_genesisAccount = string.Empty;
                     
            m_Post_RPC_HOST_OPENACCOUNT = false;
            m_bSendInfiniteSyncLog = false;
            m_post_log_argeement_state = EPostLogAgreementState.None;

            m_open_account_confirm_tick = 0L;
            m_get_remain_tick = 0L;
            m_remain_open_acount_confirm_second = -1;

            ChangeNodeSyncState(ENodeSyncState.NONE);
            ChangeGamePlayableState(SyncGamePlayableState.None);
            ResetHostSAChannelJoinCheck();

            BrisatroSubscribe.instance.ResetStatus();

            m_GameManager.m_HostAccount = null;
            SetNodeState(-2);
            label_HostAccount.Text = "";


            textBox_Console.Text = "";

            if (m_NodeThread.IsAlive == false)
            {

                // With Equal, the node cannot run: the button stays disabled and m_Timer is not
                // started, so no polling happens.
                if (m_nodeDllCompare == NODE_DLL_COMPARE.Equal)
                {
                    this.metroButton_StartNode.IsEnabled = false;
                    return;
                }

                m_NodeThread.Start();
                this.metroButton_StartNode.IsEnabled = false;
                m_Timer.Start();

                m_nodeStartTimeUTC = DateTime.UtcNow;

                m_state_machine.change_global_state(null);
                m_state_machine.change_state(null);

                if (IsGameChainPreset())
                {
                    m_state_machine.change_global_state(NodeGlobalState.get_instance());
                    m_state_machine.change_state(NodeStableCheckState.get_instance());
                }

            }
            else
            {
                MessageBox.Show("The node is already running", "GalnoZo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }


        private System.DateTime m_node_start_time = System.DateTime.Now;
        public DateTime GetNodeStartTime()
        {
            return m_node_start_time;
        }

        public void SetNodeStartTime()
        {
            m_node_start_time = System.DateTime.Now;
        }

        private ENodeSyncState m_node_sync_state = ENodeSyncState.NONE;
        public ENodeSyncState GetNodeSyncState() { return m_node_sync_state; }
        public void ChangeNodeSyncState(ENodeSyncState state)
        {
            m_node_sync_state = state;
        }

        private double max_wait_time = 5;
        public double GetMaxWaitTime() { return max_wait_time;  }

        private EPostLogAgreementState m_post_log_argeement_state = EPostLogAgreementState.None;
        public EPostLogAgreementState GetPostLogAgreementState()
        {
            return m_post_log_argeement_state;
        }

        private string m_title = "JalveDor";

        /// <summary>
        /// Runs on m_NodeThread. The thread lasts as long as StartNodeWithOptionsJson, which is why
        /// CloseNode calls SynthCloseNode before joining it. Each preset field becomes a start
        /// argument only when non-empty or positive. Errors are written to the console.
        /// </summary>
        void RunNode()
        {

            if (m_nodeDllCompare == NODE_DLL_COMPARE.Equal)
            {
                return;
            }

            try
            {
                string bootnode_ip = GetChainStartPresetInfo().bootAddr;
                string addr_man = GetChainStartPresetInfo().addrMan;
                string memo = GetChainStartPresetInfo().memo;
                string networkId = GetChainStartPresetInfo().networkId;
                string chargeUrl = GetChainStartPresetInfo().chargeUrl;
                string dataPath = GetChainStartPresetInfo().dataPath;
                string buildTime = GetChainStartPresetInfo().buildTime;

                string tcpserver_ip = GetChainStartPresetInfo().tcpServerIPPort;

                int rpcPort = GetChainStartPresetInfo().rpcPort;

                string keystorePwd = GetChainStartPresetInfo().keystorePwd;

                
                LocusNode.StartArgument argument = new LocusNode.StartArgument();

                if (keystorePwd != string.Empty && keystorePwd.Length > 0)
                {
                    argument.SetKeystorePwd(keystorePwd);
                }

                if (GetChainStartPresetInfo().game == true)
                {
                    argument.SetGame();
                }

                if(GetChainStartPresetInfo().vmeImport)
                {
                    argument.SetVmeImport();
                }

                if (GetChainStartPresetInfo().createHost == true)
                {
                    argument.SetCreateHost();
                }
                if (bootnode_ip.Length > 0)
                {
                    argument.SetBootAddr(bootnode_ip);
                }

                if (addr_man.Length > 0)
                {
                    argument.SetAddrMan(addr_man);
                }

                if (memo.Length > 0)
                {
                    argument.SetMemo(memo);
                }

                if (networkId.Length > 0)
                {
                    argument.SetNetworkId(networkId);
                }

                if (buildTime.Length > 0)
                {
                    argument.SetDevBuild(buildTime);
                }

                if (chargeUrl.Length > 0)
                {
                    argument.SetChargeUrl(chargeUrl);
                }

                if (tcpserver_ip.Length > 0)
                {
                    argument.SetTcpServerIPPort(tcpserver_ip);
                }

                if (rpcPort > 0)
                {
                    argument.SetRpcPort(rpcPort);
                }
                
                // dataPath is always passed, even when empty.
                argument.SetDataPath(dataPath);
                NodeManager.StartNodeWithOptionsJson(argument.ToJson());
            }
            catch (Exception error)
            {
                Console.WriteLine("Node Thread Error = " + error.Message);
            }
        }

        /// <summary>
        /// A string of dot-separated integers, each from 0 to 255, is returned as it is, for
        /// example 10.0.0.1. Anything else, such as nodehost, goes to DNS and the last IPv4 address
        /// found wins. It returns true even when DNS yields only IPv6, leaving ip empty.
        /// </summary>
        bool get_ipv4(out string ip, string bootnode_ip)
        {
            ip = string.Empty;
            string[] result = bootnode_ip.Split('.');
            if(result == null || result.Length == 0)
            {
                return false;
            }

            bool ipformat = true;
            for (int i=0;i< result.Length;i++)
            {
                int ret = 0;
                if(int.TryParse(result[i], out ret)== false)
                {
                    ipformat = false;
                    break;
                }

                if(ret < 0 || ret > 255)
                {
                    ipformat = false;
                    break;
                }
            }

            if (ipformat == true)
            {
                ip = bootnode_ip;
                return true;
            }

            IPAddress[] Hostips = Dns.GetHostAddresses(bootnode_ip);
            if (Hostips == null || Hostips.Length == 0)
            {
                return false;
            }

            foreach (IPAddress ipAddr in Hostips)
            {
                if (ipAddr.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = ipAddr.ToString();
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first IPv4 address of this host, or the message string when there is none.
        /// </summary>
        string GetLocalIP()
        {
            string REAL_IP = "Not available, please check your network seetings!";
            foreach (IPAddress ipaddress in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ipaddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    REAL_IP = ipaddress.ToString();
                    break;
                }
            }

            return REAL_IP;
        }

        /// <summary>
        /// wParam holds the LOCUS_MSG code. For quit, an lParam of 1 forces a close. Otherwise a
        /// normal start closes only when a newer node version is found, and a game-launched start
        /// closes unless boot-start is checked. The two queries return 1 for true and 0 for false.
        /// </summary>
        IntPtr RecvClientMessage(IntPtr hWnd, IntPtr wParam, IntPtr lParam)
        {
            int msg = (int)wParam;

            switch (msg)
            {
                case LOCUS_MSG_QUIT:
                    {
                        if (m_CloseWindowForced == false)
                        {
                            if ((int)lParam == 1)
                            {
                                m_CloseWindowForced = true;
                                Close();
                            }
                            else
                            {
                                if (m_processExcuteType == ProcessExcuteType.Default)
                                {
                                    // On NS presets this checker is null, so the comparison below
                                    // is false and a non-forced quit is ignored.
                                    this.m_get_latest_node_version?.DownloadNewNodeVersionInfo();
                                    if (this.m_get_latest_node_version?.LatestNodeVerionUpdateError == NODE_VERSION_UPDATE_ERROR.NO_ERROR)
                                    {
                                        var node_state = m_get_latest_node_version.CompareSavedVersionAndDownloadVerssion();
                                        if (node_state != NODE_UPDATE_STATE.NO_UPDATE)
                                        {
                                            this.m_CloseWindowForced = true;
                                            Close();
                                        }
                                    }
                                }
                                else
                                {
                                    if (this.checkBox_winBootStart.IsChecked == false)
                                    {
                                        this.m_CloseWindowForced = true;
                                        Close();
                                    }
                                    else
                                    {

                                    }
                                }
                            }
                        }
                    }
                    break;
                case LOCUS_MSG_LOAD_COMPLETE:
                    {
                        if (m_bLoadWindowComplete == true)
                        {
                            return new IntPtr(1);
                        }
                        else
                        {
                            return IntPtr.Zero;
                        }
                    }
                case LOCUS_MSG_COMPARE_DLL:
                    {
                        if (this.m_nodeDllCompare == NODE_DLL_COMPARE.Equal)
                        {
                            return new IntPtr(1);
                        }
                        else
                        {
                            return IntPtr.Zero;
                        }
                    }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The caller owns the returned block and must release it with Marshal.FreeHGlobal.
        /// </summary>
        IntPtr GetIntPtr(byte[] byteBuf)
        {
            int length = byteBuf.Length;
            IntPtr intPtr = Marshal.AllocHGlobal(length);
            Marshal.Copy(byteBuf, 0, intPtr, length);

            return intPtr;
        }

        bool force_update_list_view = false;
        /// <summary>
        /// Runs every 100 ms once the node starts. It first gets RPC ready and runs pending
        /// callbacks. From the second tick on, it reads logs, game data, chat, node state and host
        /// account, through async RPC callbacks in RPC mode or native buffers otherwise. It then
        /// requests the genesis account once the node is stable.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (m_nodeDllCompare == NODE_DLL_COMPARE.Equal)
            {
                return;
            }

            // Reset each tick. The game-data and chat parsers set it when they report a change.
            force_update_list_view = false;

            if (NodeManager.RPC_READY == false)
            {
                NodeManager.CheckRpcReady();
            }

            // RPC mode is entered only once, after NODE_RPC_MODE is requested and NodeManager
            // reports RPC ready.
            if (NODE_RPC_MODE == true && NodeManager.RPC_MODE == false && NodeManager.RPC_READY == true)
            {
                NodeManager.SetRpcMode(true);
            }

            if (NodeManager.RPC_MODE == true)
            {
                NodeManager.ProcessRpcResults();
            }

            m_locusRpc.process();

            m_LogTimeCount++;
            // The counter is 1 on the first tick, so only that tick skips this block.
            if (m_LogTimeCount > 1)
            {
                mMutex.WaitOne();

                // Node Log
                if (checkBox_NodeMessage.IsChecked == true)
                {
                    // Refreshes m_last_network_time, which CreateSubscribeMessage puts into
                    // outgoing messages.
                    GetNeworkTime();

                    if (NodeManager.RPC_MODE == true)
                    {
                        NodeManager.PostGameChainRPC("SynthGetLogs", null, (JsonObject result, string error) => {
                            string? value = NodeManager.RpcGetResultString(result);
                            if (error == null && value != null)
                            {
                                update_LogTextBox(value);
                            }
                        }, true);
                    }
                    else
                    {
                        // A fresh 64 KB unmanaged buffer is taken and freed on each pass. Only the
                        // lenStr bytes the node reports are turned into text.
                        mStrBuffer = Marshal.AllocHGlobal(mStrBuffSize);
                        int lenStr = NodeManager.SynthGetLogs(mStrBuffer, mStrBuffSize);
                        if (lenStr > 0)
                        {
                            string str = Marshal.PtrToStringAnsi(mStrBuffer, lenStr);
                            if (str.Length > 0)
                            {
                                update_LogTextBox(str);
                            }
                        }

                        Marshal.FreeHGlobal(mStrBuffer);
                        mStrBuffer = IntPtr.Zero;
                    }

                    // The agreement is used once. The log file is uploaded at most once per node
                    // start because of m_bSendInfiniteSyncLog.
                    if (m_post_log_argeement_state == EPostLogAgreementState.Argreement)
                    {
                        m_post_log_argeement_state = EPostLogAgreementState.None;

                        if (this.m_bSendInfiniteSyncLog == false)
                        {
                            ChangeNodeSyncState(ENodeSyncState.NONE);
                            m_bSendInfiniteSyncLog = true;

                            PostNodeLog Ps = new PostNodeLog();
                            Ps.Do(m_LogFilePath);
                        }
                    }
                }

                // RecvTxMessage
                if (checkBox_RecvTxMessage.IsChecked == true)
                {
                    if (NodeManager.RPC_MODE == true)
                    {
                        NodeManager.PostGameChainRPC("SynthGetGameData", null, (JsonObject result, string error) => {
                            string? value = NodeManager.RpcGetResultString(result);
                            if (error == null && value != null)
                            {
                                // RPC returns base64 data. It is copied into unmanaged memory so
                                // the same parsers as the native path can read it, then freed.
                                byte[]? buffer = System.Convert.FromBase64String(value);
                                if (buffer != null)
                                {
                                    IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
                                    Marshal.Copy(buffer, 0, ptr, buffer.Length);
                                    this.update_GetGameTags(ptr, buffer.Length);
                                    Marshal.FreeHGlobal(ptr);
                                }
                            }
                        }, true);
                        NodeManager.PostGameChainRPC("SynthGetGameChat", null, (JsonObject result, string error) => {
                            string value = NodeManager.RpcGetResultString(result);
                            if (error == null && value != null)
                            {
                                byte[]? buffer = System.Convert.FromBase64String(value);
                                if (buffer != null)
                                {
                                    IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
                                    Marshal.Copy(buffer, 0, ptr, buffer.Length);
                                    this.update_GetGameChat(ptr, buffer.Length);
                                    Marshal.FreeHGlobal(ptr);
                                }
                            }
                        }, true);
                    }
                    else
                    {
                        mTxBuffer = Marshal.AllocHGlobal(mTxBuffSize);
                        int lenTxs = NodeManager.SynthGetGameData(mTxBuffer, mTxBuffSize);
                        if (lenTxs > 0)
                        {
                            update_GetGameTags(mTxBuffer, lenTxs);
                        }

                        lenTxs = NodeManager.SynthGetGameChat(mTxBuffer, mTxBuffSize);
                        if (lenTxs > 0)
                        {
                            update_GetGameChat(mTxBuffer, lenTxs);
                        }

                        // In native mode on game-chain presets, a parsed change scrolls the tag
                        // box to the bottom right away.
                        if (m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.GAMECHAIN_DEV || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.GAMECHAIN_LIVE)
                        {
                            if (force_update_list_view == true)
                            {
                                SetCaretBottomText(textBox_RecvTag); // force scroll to bottom 
                            }
                        }

                        Marshal.FreeHGlobal(mTxBuffer);
                        mTxBuffer = IntPtr.Zero;
                    }
                }

                if (NodeManager.RPC_MODE == true)
                {
                    NodeManager.PostGameChainRPC("GetNodeState", null, (JsonObject result, string error) => {
                        var value = NodeManager.RpcGetResultInt(result);
                        if (error == null && value >= 0)
                        {
                            if (value != m_NodeState)
                            {
                                SetNodeState(value);
                            }
                        }
                    }, true);
                    NodeManager.PostGameChainRPC("GetHostAccount", null, (JsonObject result, string error) => {
                        string? value = NodeManager.RpcGetResultString(result);
                        if (error == null && value != null)
                        {
                            if (m_GameManager.m_HostAccount != value)
                            {
                                m_GameManager.m_HostAccount = value;
                                label_HostAccount.Text = "Host ID : " + m_GameManager.m_HostAccount;
                            }
                        }
                    }, true);
                }
                else
                {
                    int state_info = NodeManager.GetNodeState();
                    if (state_info != m_NodeState)
                    {
                        this.SetNodeState(state_info);
                    }

                    // Read natively only while the host account is unknown. A value equal to
                    // GameManager.m_PreviousHostAccount is dropped and read again next tick, so
                    // only a different account is shown.
                    if (m_GameManager.m_HostAccount == null)
                    {
                        IntPtr ptr = Marshal.AllocHGlobal(mReqRoomListMax);
                        int len = NodeManager.GetHostAccount(ptr, mReqRoomListMax);
                        if (len > 0)
                        {
                            m_GameManager.m_HostAccount = Marshal.PtrToStringAnsi(ptr, len);

                            bool bChanged = true;
                            if (m_GameManager.m_PreviousHostAccount != null)
                            {
                                if (m_GameManager.m_PreviousHostAccount == m_GameManager.m_HostAccount)
                                {
                                    m_GameManager.m_HostAccount = null;
                                    bChanged = false;
                                }
                            }

                            if (bChanged == true)
                            {
                                m_GameManager.m_PreviousHostAccount = null;

                                this.label_HostAccount.Text = "Host ID : " + m_GameManager.m_HostAccount;
                            }
                        }
                        Marshal.FreeHGlobal(ptr);
                    }
                }

                // Released before the genesis step, so its early returns cannot leave the mutex
                // held.
                mMutex.ReleaseMutex();

                // Asked once the node is stable (state 2 or more), with one request at a time. An
                // error clears the flag so a later tick retries. Success starts the guest-alarm
                // and round-change pollers.
                if (m_genesisAccount == null || m_genesisAccount == string.Empty)
                {
                    if (this.m_NodeState < 2)
                    {
                        return;
                    }

                    if (m_requestGenesisAccount == true)
                    {
                        return;
                    }

                    m_requestGenesisAccount = true;

                    LocusRpc.instance.GetGenesisAccount((LocusRpc.GenesisAccount account, int err, string errMsg) => {
                        m_requestGenesisAccount = false;
                        if (err != 0)
                        {
                            return;
                        }

                        m_genesisAccount = account.Genesis;
                        if (IsGameChainPreset())
                        {
                            BrisatroSubscribe.instance.SetGenesisAccount(m_genesisAccount);
                        }
                        m_guesetAddAlarm.Statrt();
                        m_roundChange.Start();
                    });
                }
            }

            // On game-chain presets the match list refreshes on a parsed change or every tenth
            // tick, about once a second.
            if (m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.GAMECHAIN_DEV || m_locusNodeStartPreset == JalveDor.JalveDorStartPreset.GAMECHAIN_LIVE)
            {
                if (force_update_list_view == true || m_LogTimeCount % 10 == 0)
                {
                    SetCaretBottomText(textBox_RecvTag);
                    m_GameManager.SetMatchListBox(listView_Match, m_MatchGameCode);
                    listView_Match.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Past 100000 characters the text is cut at the first newline at or after index 30000. For
        /// example, 100050 characters with a newline at 30012 keep the last 70038, starting with
        /// that newline.
        /// </summary>
        void update_LogTextBox(string str)
        {
            textBox_Console.Text += str;

            if (textBox_Console.Text.Length > 100000)
            {
                textBox_Console.Text = CutTextLine(textBox_Console.Text, 30000);
            }

            SetCaretBottomText(textBox_Console);
        }



        /// <summary>
        /// The first game data after PostSytnAccountMsg completes the sync: it logs the callback
        /// end, moves to RecivedSytnAccountState and shows the ready balloon.
        /// </summary>
        void update_GetGameTags(IntPtr ptr, int lenTxs)
        {
            if (m_sync_gameplayable_state == SyncGamePlayableState.PostSytnAccountMsg)
            {
                RPC_POST_CEHCK_END_FIRST_CALLBACK();
                ChangeGamePlayableState(SyncGamePlayableState.RecivedSytnAccountState);
                ShowReadyToGamePlay();
            }

            // Assigned here and OR-ed in update_GetGameChat, so a change in either tags or chat in
            // the same pass forces the list refresh.
            force_update_list_view = parseGameTag(ptr, lenTxs);
        }

        void update_GetGameChat(IntPtr ptr, int lenTxs)
        {
            force_update_list_view |= parseGameChat(ptr, lenTxs);
        }

        private string subscribeCallbackLog = "SubscribeCallBackData.log";

        /// <summary>
        /// Clears the previous run's subscribe callback log at startup.
        /// </summary>
        void removeSubscribeCallbackLog()
        {
            FileInfo fileInfo = new FileInfo(subscribeCallbackLog);
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }
        }

        void printDebugSubscirbeCallBackData(LocusSubscribeCallBackData data)
        {
        }

        /// <summary>
        /// Builds a JSON array string from queued chat lines, capped at maxSize - 32 characters,
        /// and removes the lines it used. Empty lines are skipped but still removed. A line that
        /// would not fit stops the loop and stays at the front. Returns null for an empty queue or
        /// when maxSize is 32 or less.
        /// </summary>
        string GetChatMessageToJson(int maxSize)
        {
            if (mListChatMessage.Count == 0)
            {
                return null;
            }

            int indexCopyEnd = maxSize - 32;
            if (indexCopyEnd <= 0)
            {
                return null;
            }

            // The builder's maximum capacity equals the cap, so the size check below must keep
            // room for the closing bracket.
            StringBuilder sb = new StringBuilder(indexCopyEnd, indexCopyEnd);
            sb.Append("[");
            int countMessagePanel = 0;
            int countCopiedText = 0;
            foreach (string str in mListChatMessage)
            {
                if(str == string.Empty || str.Length == 0)
                {
                    countCopiedText++;
                    continue;
                }

                string cp;
                if (countMessagePanel > 0)
                {
                    cp = ",";
                }
                else
                {
                    cp = "";
                }

                cp = cp + "\"" + str + "\"";

                // The + 2 keeps room for the closing bracket. With maxSize 64 the cap is 32: "["
                // plus the quoted hi is 5 characters, adding a quoted there after a comma gives
                // 13, and the result is ["hi","there"].
                if (cp.Length + sb.Length + 2 > indexCopyEnd)
                {
                    break;
                }

                sb.Append(cp);
                countMessagePanel++;
                countCopiedText++;
            }
            sb.Append("]");

            if (countCopiedText > 0)
            {
                mListChatMessage.RemoveRange(0, countCopiedText);
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Runs every second. A reached close deadline closes the window and skips the rest of this
        /// tick. The affinity revert fires once. Then the state machine advances.
        /// </summary>
        void NodeStateMachineTimerProc(object sender, EventArgs e)
        {
            if(this.m_forceWaitCloseTick != 0)
            {
                if(Environment.TickCount64 >= this.m_forceWaitCloseTick)
                {
                    this.m_CloseWindowForced = true;
                    this.Close();

                    return;
                }
            }
            if (this.m_dealyReverProcessAffnityTick != 0)
            {
                if (Environment.TickCount64 >= this.m_dealyReverProcessAffnityTick)
                {
                    this.m_dealyReverProcessAffnityTick = 0;
                    this.RevertStartProcessAffnity();               
                }
            }
           
            m_state_machine.update();
        }

        /// <summary>
        /// Tries up to three times, 25 ms apart, to open the file for appending. If all three fail,
        /// the line is dropped. Only IOException is caught.
        /// </summary>
        public void WriteLog(string path, string log)
        {

            StreamWriter sw = null;
            for (int i = 0; i< 3; i++)
            {                
                try
                {
                    sw = new StreamWriter(path, true);
                }
                catch (IOException)
                {
                }
                if (sw != null)
                {
                    break;
                }

                Thread.Sleep(25);
            }

            if (sw != null)
            {
                sw.WriteLine(log);
                sw.Close();
            }
        }

        UInt32 m_last_network_time = 0;
        public UInt32 get_last_network_time()
        {
            return m_last_network_time;
        }

        /// <summary>
        /// Returns 0 and keeps the previous value when the DLL compare is Equal, the node state is
        /// 0 or less, or the native read fails. Otherwise the 4 bytes are read as a UInt32 in the
        /// machine's byte order.
        /// </summary>
        UInt32 GetNeworkTime()
        {
            if (m_nodeDllCompare == NODE_DLL_COMPARE.Equal)
            {
                return 0;
            }

            if (NodeManager.GetNodeState() <= 0)
            {
                return 0;
            }

            IntPtr ptr = Marshal.AllocHGlobal(4);
            if (NodeManager.GetNetworktime(ptr, 4) == 0)
            {
                Marshal.FreeHGlobal(ptr);
                return 0;
            }

            byte[] bytes = new byte[4];
            Marshal.Copy(ptr, bytes, 0, 4);
            UInt32 time = BitConverter.ToUInt32(bytes, 0);


            Marshal.FreeHGlobal(ptr);

            m_last_network_time = time;
            return m_last_network_time;
        }

        /// <summary>
        /// 1 shows INSYNC in yellow, and 2 or 3 show STABLE in green. Any other value, including -2
        /// and -1, shows NOT READY. Each call loads a new signal image, so callers call it only
        /// when the state changes.
        /// </summary>
        private void SetNodeState(int ns)
        {
            m_NodeState = ns;
            switch (ns)
            {
                case 1:
                    label_nodeState.Text = "INSYNC";
                    label_nodeState.Foreground = System.Windows.Media.Brushes.Yellow;
                    image_nodeSignal.Source = new BitmapImage(new Uri(@"images/s_yellow.png", UriKind.Relative));
                    break;
                case 2:
                case 3:
                    label_nodeState.Text = "STABLE";
                    label_nodeState.Foreground = System.Windows.Media.Brushes.White;
                    image_nodeSignal.Source = new BitmapImage(new Uri(@"images/s_green.png", UriKind.Relative));
                    break;
                default:
                    label_nodeState.Text = "NOT READY";
                    label_nodeState.Foreground = System.Windows.Media.Brushes.LightGray;
                    image_nodeSignal.Source = new BitmapImage(new Uri(@"images/s_red.png", UriKind.Relative));
                    break;
            }
        }

        /// <summary>
        /// Returns the text from the first newline at or after cutLineSize. With no such newline
        /// the text is returned unchanged.
        /// </summary>
        string CutTextLine(string str, int cutLineSize)
        {
            int index = str.IndexOf("\n", cutLineSize);

            if (index < 0)
            {
                return str;
            }
            return str.Substring(index);
        }

        /// <summary>
        /// Puts the caret at the end and scrolls, so newly appended text stays in view.
        /// </summary>
        void SetCaretBottomText(System.Windows.Controls.TextBox textBox)
        {
            textBox.SelectionStart = textBox.Text.Length;
            textBox.ScrollToEnd();
            textBox.Select(textBox.SelectionStart, textBox.SelectionLength);
        }

        /// <summary>
        /// Null clears every match detail box.
        /// </summary>
        void SetMatchTextBox(GameManager.GameRoomInfo info)
        {
            if (info != null)
            {
                textBox_MatchRoom.Text = info.room;
                textBox_MatchPlayer.Text = info.player;
                textBox_MatchMap.Text = info.map;
                textBox_MatchHost.Text = info.ip;
                textBox_MatchUpdated.Text = info.time.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                textBox_MatchRoom.Text = "";
                textBox_MatchPlayer.Text = "";
                textBox_MatchMap.Text = "";
                textBox_MatchHost.Text = "";
                textBox_MatchUpdated.Text = "";
            }
        }

        /// <summary>
        /// The index follows the order of comboBox_Game's items. An index outside 0–3 leaves the
        /// game code and picture unchanged.
        /// </summary>
        void SelectGameMatch(int index)
        {
            switch (index)
            {
                case 0:
                    m_MatchGameCode = "BRISATRO";
                    pictureBox_MatchGame.Source = m_ImageSourceBrisatro_Small;
                    break;
                case 1:
                    m_MatchGameCode = "WinDerby";
                    pictureBox_MatchGame.Source = m_ImageSourceDerby_Small;
                    break;
                case 2:
                    m_MatchGameCode = "Fortress";
                    pictureBox_MatchGame.Source = m_ImageSourceFort_Small;
                    break;
                case 3:
                    m_MatchGameCode = "DosBox";
                    pictureBox_MatchGame.Source = m_ImageDosBox_Small;
                    break;
            }
        }

        void SaveGameNodeOption()
        {
            m_GameManager.SaveGameNodeOption(checkBox_winBootStart, checkBox_nodeAutoStart, textBox_BootNodeIP, m_OptionGamePathTextBox);
        }

        void metroButton_StartNode_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns false only while the host account is unknown. Once it is known, the open-account
        /// log is posted the first time GetHostOpenAccount reports 1, and the latch stops later
        /// posts.
        /// </summary>
        public bool RPC_POST_OPNE_ACCOUNT()
        {
            if (m_Post_RPC_HOST_OPENACCOUNT)
            {
                return true;
            }

            if (m_GameManager != null && m_GameManager.m_HostAccount != null && m_GameManager.m_HostAccount.Length > 0)
            {
                if (NodeManager.GetHostOpenAccount() == 1)
                {
                    m_Post_RPC_HOST_OPENACCOUNT = true;
                    m_RpcLog.Post_OPENACCOUNT(m_GameManager.m_HostAccount);
                }
                return true;
            }

            return false;
        }

        public void RPC_POST_CEHCK_START_FIRST_CALLBACK()
        {
            m_RpcLog.Post_Check_Start_First_CallBack_Recived(m_GameManager.m_HostAccount);
        }

        public void RPC_POST_CEHCK_END_FIRST_CALLBACK()
        {
            m_RpcLog.Post_Check_End_First_CallBack_Received(m_GameManager.m_HostAccount);
        }

        private int m_post_subcribe_coungt = 0;
        public int POST_SUBSCRIBE_COUNT { get { return m_post_subcribe_coungt;} }
        public void increament_subscribe_count() { m_post_subcribe_coungt++; }


        /// <summary>
        /// Puts WaitForCanProposeTx back at its first step. NodeStart calls this for each run.
        /// </summary>
        void ResetHostSAChannelJoinCheck()
        {
            this.curWaitCount = 0;
            this.rpcWaitCount = 0;
            this.m_rpcState = RpcState.CanRequest;
            this.m_hostAccountState = HostAccountState.Unkown;
            this.m_canProposeRound = -1;
        }

        /// <summary>
        /// Wait restarts the countdown with waitCount calls, and CanRequest clears it. Progress
        /// leaves the counters as they are.
        /// </summary>
        void changeRpcState(RpcState state, int waitCount = 1)
        {
            this.m_rpcState = state;

            if(this.m_rpcState== RpcState.Wait)
            {
                this.curWaitCount = 0;
                this.rpcWaitCount = waitCount;
            }
            else if (this.m_rpcState == RpcState.CanRequest)
            {
                this.curWaitCount = 0;
                this.rpcWaitCount = 0;
            }
        }

        public HostAccountState GetHostAccountState()
        {
            return this.m_hostAccountState;
        }

        /// <summary>
        /// Each call is one step. It returns false only once the host can propose transactions, so
        /// callers repeat it while it returns true. After Wait with a count of 3, calls 1 and 2
        /// only count, call 3 moves to CanRequest, and call 4 sends the next query.
        /// </summary>
        public bool WaitForCanProposeTx()
        {
            if(this.m_hostAccountState == HostAccountState.CanProposeTx)
            {
                return false;
            }

            if(this.m_GameManager.m_HostAccount == null)
            {
                return true;
            }

            if (this.m_rpcState == RpcState.Progress)
            {
                return true;
            }

            if(this.m_rpcState == RpcState.Wait)
            {
                this.curWaitCount += 1;
                if(this.curWaitCount >= this.rpcWaitCount)
                {
                    this.curWaitCount = 0;
                    changeRpcState(RpcState.CanRequest);
                }

                return true;
            }

            // First confirms the node is synced, then reads the host account. A Host identity that
            // is alive means the account is open. A TxChainHeight of 2 or more goes straight to
            // CanProposeTx. An error or an unsynced node waits 3 calls.
            if(this.m_hostAccountState == HostAccountState.Unkown)
            {
                changeRpcState(RpcState.Progress);
                LocusRpc.instance.GetConciseNodeStatus((LocusRpc.ConciseNodeStatus status, int errcode, string errMsg) => {
                    if (errcode != 0)
                    {
                        changeRpcState(RpcState.Wait, 3);
                        return;
                    }

                    bool syncComplete = false;
                    if (status.SyncState == "NODE_STATE_SYNC_COMPLETE" || status.SyncState == "NODE_STATE_STABLE")
                    {
                        syncComplete = true;
                    }

                    if (syncComplete == false)
                    {
                        changeRpcState(RpcState.Wait, 3);
                        return;
                    }

                    LocusRpc.instance.GetAccountDetail(this.m_GameManager.m_HostAccount, (LocusRpc.AccountDetail detail, int err, string msg) =>{
                            changeRpcState(RpcState.Wait, 3);
                        if (err == 0)
                        {
                            if (detail.Identity == "Host" && detail.FromNoAlive == false)
                            {
                                int chainHeight = detail.TxChainHeight - 1;
                                this.m_hostAccountState = HostAccountState.OpenConfirmed;
                                if (chainHeight >= 1)
                                {
                                    this.m_hostAccountState = HostAccountState.CanProposeTx;
                                    changeRpcState(RpcState.CanRequest);
                                }
                            }
                            else
                            {
                                this.m_hostAccountState = HostAccountState.NotYetOpenConfirm;
                            }
                        }
                        else
                        {
                            this.m_hostAccountState = HostAccountState.Unkown;
                        }
                    });
                });

                return true;
            }

            // Repeats the account check until the host identity appears. An RPC error returns to
            // Unkown.
            if(this.m_hostAccountState == HostAccountState.NotYetOpenConfirm)
            {

                changeRpcState(RpcState.Progress);

                LocusRpc.instance.GetAccountDetail(this.m_GameManager.m_HostAccount, (LocusRpc.AccountDetail detail, int err, string msg) => {
                    changeRpcState(RpcState.Wait, 3);
                    if (err == 0)
                    {
                        if (detail.Identity == "Host" && detail.FromNoAlive == false)
                        {
                            int chainHeight = detail.TxChainHeight - 1;
                            this.m_hostAccountState = HostAccountState.OpenConfirmed;
                            if (chainHeight >= 1)
                            {
                                this.m_hostAccountState = HostAccountState.CanProposeTx;
                                changeRpcState(RpcState.CanRequest);
                            }
                        }
                    }
                    else
                    {
                        this.m_hostAccountState = HostAccountState.Unkown;
                    }
                });

                return true;
            }

            // The first successful status sets the target round to the current round + 1, for
            // example 500 gives 501. Later polls, 10 calls apart, reach CanProposeTx once the node
            // reports round 501 or later.
            if (this.m_hostAccountState == HostAccountState.OpenConfirmed)
            {
                changeRpcState(RpcState.Progress);
                LocusRpc.instance.GetConciseNodeStatus((LocusRpc.ConciseNodeStatus status, int errcode, string errMsg) => {
                    changeRpcState(RpcState.Wait, 10);
                    if (errcode != 0)
                    {
                        return;
                    }

                    if (m_canProposeRound == -1)
                    {
                        m_canProposeRound = status.Round + 1;
                        return;
                    }

                    if (status.Round >= m_canProposeRound)
                    {
                        this.m_hostAccountState = HostAccountState.CanProposeTx;             
                        changeRpcState(RpcState.CanRequest);
                    }
                });

                return true;
            }

            return true;
        }
        



        private HostAccountState m_hostAccountState = HostAccountState.Unkown;
        int curWaitCount = 0;
        int rpcWaitCount = 0;
        int m_canProposeRound = -1;
        RpcState m_rpcState = RpcState.CanRequest;

        /// <summary>
        /// JSON body of a subscribe message. HostAccount, NetworkTime and Counter together identify
        /// a message for the duplicate filter.
        /// </summary>
        public class SubscribeMsg
        {
            public string HostAccount { get; set; }
            public uint NetworkTime { get; set; }
            public uint Counter { get; set; }
            public string Msg { get; set; }
        }

        private uint m_SendSubsrbieMsgCount = 0;
        /// <summary>
        /// How many recent message ids are kept per host. After 50 newer messages from the same
        /// host, an old id can pass the filter again.
        /// </summary>
        const uint MAX_SAVE_SUBSCRIBE_MSG_COUNT = 50;
        public class SubScribeMsgId
        {
            public uint NetworkTime;
            public uint Counter;
        }
        private bool m_AllowDuplicationRecvSubscribeMsg = false;
        private Dictionary<string, List<SubScribeMsgId>> m_lastSubscribeMsgs = new Dictionary<string, List<SubScribeMsgId>>();
        /// <summary>
        /// The post-increment gives the first message counter 0. The network time is the value last
        /// read by GetNeworkTime. The result is UTF-8 JSON.
        /// </summary>
        private byte[] CreateSubscribeMessage(string text)
        {
            string json = JsonSerializer.Serialize(new SubscribeMsg()
            {
                HostAccount = this.m_GameManager.m_HostAccount,
                Counter = m_SendSubsrbieMsgCount++,
                NetworkTime = get_last_network_time(),
                Msg = text
            });
            return System.Text.Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Returns an empty string for empty or unparsable input, a missing HostAccount, or a
        /// repeat of an id remembered for that host. Otherwise it records the id, trims the host's
        /// list to the newest 50 and returns Msg.
        /// </summary>
        public string GetSubScribeMessage(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return string.Empty;
            }

            SubscribeMsg? msg = null;
            
            try
            {
                msg = JsonSerializer.Deserialize<SubscribeMsg>(buffer, AppJson.Options);
            }
            catch
            {
                return string.Empty;
            }
            if (msg == null || msg.HostAccount == null)
            {
                return string.Empty;
            }
            SubScribeMsgId? content = null;
            List<SubScribeMsgId>? list = null;
            if (m_lastSubscribeMsgs.TryGetValue(msg.HostAccount, out list) == false)
            {
                list = new List<SubScribeMsgId>();
                m_lastSubscribeMsgs.Add(msg.HostAccount, list);
            }

            if (m_AllowDuplicationRecvSubscribeMsg == false)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Counter == msg.Counter && list[i].NetworkTime == msg.NetworkTime)
                    {
                        return string.Empty;
                    }
                }
            }
           
            content = new SubScribeMsgId();
            content.Counter = msg.Counter;
            content.NetworkTime = msg.NetworkTime;

            list.Add(content);
            while (list.Count > MAX_SAVE_SUBSCRIBE_MSG_COUNT)
            {
                list.RemoveAt(0);
            }

            return msg.Msg;
        }

        /// <summary>
        /// Only the process that owns the mutex stops the node. A normal close asks first, and No
        /// cancels. If the node thread would not join, the process is killed. Resources are
        /// released whenever the close is not cancelled.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_CreateNewMutex == true)
            {
                if (m_CloseWindowForced == false)
                {
                    if (MessageBox.Show("Will you shut down the node?", m_title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        e.Cancel = true;
                    }
                    else
                    {
                        CloseNode();

                        if (this.nodeThreadExitStaus == NodeThreadExitStaus.JoinFailed)
                        {
                            Process currentProcess = Process.GetCurrentProcess();
                            if (currentProcess != null)
                            {
                                currentProcess.Kill();
                            }
                        }
                    }
                }
                else
                {
                    CloseNode();

                    if (this.nodeThreadExitStaus == NodeThreadExitStaus.JoinFailed)
                    {
                        Process currentProcess = Process.GetCurrentProcess();
                        if (currentProcess != null)
                        {
                            currentProcess.Kill();
                        }
                    }
                }

            }

            if (e.Cancel == false)
            {
                ReleaseSystemResource();
            }
        }

        /// <summary>
        /// Stops the 100 ms poll first so nothing reads from the node during shutdown. Then it
        /// leaves RPC mode, drains the log buffer and asks the node to close. The thread gets five
        /// one-second joins, with the logs drained between tries. A fresh Thread is created at the
        /// end so NodeStart can run again.
        /// </summary>
        void CloseNode()
        {
            Action getLog = () =>
            {
                mStrBuffer = Marshal.AllocHGlobal(mStrBuffSize);
                NodeManager.SynthGetLogs(mStrBuffer, mStrBuffSize);
                Marshal.FreeHGlobal(mStrBuffer);
                mStrBuffer = IntPtr.Zero;
            };


            m_Timer.Stop();

            m_RpcLog.Post_StopGameChain(m_GameManager.m_HostAccount);

            if (m_nodeDllCompare != NODE_DLL_COMPARE.Equal)
            {
                NodeManager.CloseRpcMode();
                getLog();
                NodeManager.SynthCloseNode();
            }

            if (m_NodeThread != null && m_NodeThread.IsAlive == true)
            {
                getLog();
                int retryClose = 0;
                while (m_NodeThread.Join(1000) == false)
                {
                    getLog();
                    retryClose++;
                    if (retryClose >= 5)
                    {
                        this.nodeThreadExitStaus = NodeThreadExitStaus.JoinFailed;
                        break;
                    }
                }
            }

            if (m_First_Recived_SynthAccount_Timer != null)
            {
                m_First_Recived_SynthAccount_Timer.Dispose();
            }

            SetNodeState(-1);

            if(this.nodeThreadExitStaus== NodeThreadExitStaus.JoinFailed)
            {
                Thread.Sleep(1000);
            }

            m_NodeThread = new Thread(RunNode);
        }

        /// <summary>
        /// The mutex is released only by the process that created it, and on the UI thread that
        /// acquired it in Window_Loaded.
        /// </summary>
        void ReleaseSystemResource()
        {
            notifyIcon_node.Dispose();

            if (m_CreateNewMutex == true)
            {
                m_CreateNameMutex.ReleaseMutex();
            }

            m_RecvSharedMemory.Clear();
            m_SendSharedMemory.Clear();
            m_WindowHandleToPort.Clear();

            if (noticeChecker != null)
            {
                noticeChecker.Dispose();
            }
        }

        /// <summary>
        /// The guard skips events raised while these controls are still null. Otherwise it switches
        /// the game code and reloads the list for it.
        /// </summary>
        void comboBox_Game_SelectedIndexChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

            if (pictureBox_MatchGame == null || listView_Match == null)
            {
                return;
            }
            SelectGameMatch(comboBox_Game.SelectedIndex);
            m_GameManager.SetMatchListBox(listView_Match, m_MatchGameCode);
            SetMatchTextBox(null);
         
        }

        private void metroButton_SaveOption_Click(object sender, RoutedEventArgs e)
        {
            SaveGameNodeOption();

            MessageBox.Show("Saved settings");
        }

        /// <summary>
        /// UseShellExecute opens the URL with the system's default handler.
        /// </summary>
        private void RequestExplorerNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo(explorerHyperLink.NavigateUri.ToString()) { UseShellExecute = true });
            }
        }

        void metroButton_OpenAccount_Click(object sender, RoutedEventArgs e)
        {
           
        }

        private void button_Launch_BRISATRO_Click(object sender, EventArgs e)
        {
            m_GameManager.LauchGameClient("BRISATRO", "", "");
        }

        /// <summary>
        /// Starts the dialog in the folder of the current path when that file exists. Cancelling
        /// leaves the text unchanged.
        /// </summary>
        private void _OpenGameExeFilePath(System.Windows.Controls.TextBox textBox)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = "Please Select the File";
            dialog.FileName = "";
            dialog.Filter = "Excute Files (*.exe) | *.exe; | All Files (*.*) | *.*";
            if (textBox.Text.Length > 0)
            {
                var gameFile = new FileInfo(textBox.Text);
                if (gameFile.Exists)
                {
                    dialog.InitialDirectory = gameFile.Directory.FullName;
                }
            }


            if (dialog.ShowDialog() == true)
            {
                textBox.Text = dialog.FileName;
            }
        }

        private void textBox_GamePath_Click(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Controls.TextBox textBox = sender as System.Windows.Controls.TextBox;
            _OpenGameExeFilePath(textBox);
        }

        private void listView_Match_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var listView = sender as System.Windows.Controls.ListView;

            // A cleared selection gives null, which turns the button back to Create Game.
            m_SelectedGameRoomInfo = listView.SelectedItem as GameManager.GameRoomInfo;
         
            SetMatchTextBox(m_SelectedGameRoomInfo);
            UpdateJoinGameButton();
        }

        private void UpdateJoinGameButton()
        {
            if (m_SelectedGameRoomInfo == null)
            {
                this.metroButton_JoinGame.Content = "Create Game";
            }
            else
            {
                this.metroButton_JoinGame.Content = "Join Game";
            }
        }

        /// <summary>
        /// Does nothing until the node is stable (state 2 or more). It joins the selected room with
        /// the entered player name, or creates a BRISATRO game when no room is selected.
        /// </summary>
        void metroButton_JoinGame_Click(object sender, RoutedEventArgs e)
        {
            if (m_NodeState >= 2)
            {
                if (m_SelectedGameRoomInfo != null)
                {
                    m_GameManager.LauchGameClient(m_SelectedGameRoomInfo.code, textBox_PlayerName.Text, m_SelectedGameRoomInfo);
                }
                else
                {
                    m_GameManager.LauchGameClient("BRISATRO", "", "");
                }
            }
        }

        /// <summary>
        /// A click whose hit-test visual is not a ListBoxItem clears the selection and resets the
        /// join button.
        /// </summary>
        private void listView_Match_MouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Controls.ListView listView = sender as System.Windows.Controls.ListView;
            if (VisualTreeHelper.HitTest(this, e.GetPosition(this)).VisualHit.GetType() != typeof(System.Windows.Controls.ListBoxItem))
            {
                listView.UnselectAll();
                m_SelectedGameRoomInfo = null;

                UpdateJoinGameButton();

            }

        }
        private void textBox_TagCommand_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SendTx_TagCommand();
            }
        }

        private void metroButton_SendTX_Click(object sender, EventArgs e)
        {
            SendTx_TagCommand();
        }

        private delegate void option_parse(string value);
        /// <summary>
        /// Reads options.txt line by line and splits each line at its first =. Only the three tab
        /// keys are recognised, matched exactly and with no trimming, so game_tab=1 works but
        /// game_tab = 1 does not. Without the file the tabs stay hidden.
        /// </summary>
        void load_Options()
        {
            Dictionary<string, option_parse> parse_dic = new Dictionary<string, option_parse>();
            parse_dic.Add("command_tab", new option_parse(this.parse_command_tab));
            parse_dic.Add("game_tab", new option_parse(this.parse_game_tab));
            parse_dic.Add("matching_tab", new option_parse(this.parse_matching_tab));

            string filePath = "options.txt";

            FileInfo optionFile = new FileInfo(filePath);
            if (optionFile.Exists == false) {
                return;
            }

            using (StreamReader reader = new StreamReader(filePath))
            {
                while (reader.Peek() >= 0)
                {
                    string line = reader.ReadLine();
                   
                    int foundIndex = line.IndexOf('=');
                    if (foundIndex != -1)
                    {
                        string key = line.Substring(0, foundIndex);
                        string value = line.Substring(foundIndex + 1);

                        if (parse_dic.ContainsKey(key))
                        {
                            parse_dic[key](value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the value 1 shows the tab. Any other value leaves it as it is.
        /// </summary>
        private void parse_command_tab(string value)
        {
            int show = 0;
            if (int.TryParse(value, out show) == false)
            {
                return;
            }
            if (show == 1)
            {
                CommandTab.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void parse_game_tab(string value)
        {
            int show = 0;
            if (int.TryParse(value, out show) == false)
            {
                return;
            }
            if (show == 1)
            {
                GameTab.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void parse_matching_tab(string value)
        {
            int show = 0;
            if (int.TryParse(value, out show) == false)
            {
                return;
            }
            if (show == 1)
            {
                MatchingTab.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Zero is treated as 10 seconds, and a repeated value is ignored. The base time is taken
        /// on the first call after NodeStart, so the deadline is that first time plus the latest
        /// seconds. A call with 30 at time T gives T+30s, and a later call with 25 gives T+25s.
        /// </summary>
        public void set_openaccount_remain_time(int second)
        {
            if(second == 0)
            {
                second = 10;
            }
            if (m_remain_open_acount_confirm_second != second)
            {
                m_remain_open_acount_confirm_second = second;
                if(m_get_remain_tick == 0)
                {
                    m_get_remain_tick = System.DateTime.Now.Ticks;
                }
                long wait_tick = m_remain_open_acount_confirm_second * TimeSpan.TicksPerSecond;
                m_open_account_confirm_tick = m_get_remain_tick + wait_tick;               
            }
        }

        /// <summary>
        /// Writes a dump file named after the current local time. e.Handled is left false, so the
        /// exception then goes through WPF's default handling.
        /// </summary>
        private void UnHandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            using (StreamWriter sw = new StreamWriter(string.Format("dump_{0:yyyy-MM-dd-HH-mm-ss}.txt", System.DateTime.Now), true))
            {
                sw.WriteLine("Source : " + e.Exception.Source);
                sw.WriteLine("Message : " + e.Exception.Message);
                sw.WriteLine(e.Exception.StackTrace.ToString());
                sw.WriteLine("\r\b");
                sw.Flush();
                sw.Close();
            }              
        }

        /// <summary>
        /// Zero or negative values are ignored. NodeStateMachineTimerProc performs a forced close
        /// within about a second after the deadline.
        /// </summary>
        private void DelayClose(int ms)
        {
            if(ms <= 0)
            {
                return;
            }

            m_forceWaitCloseTick = Environment.TickCount64 + ms;
        }
    }
}
