/*
 * Collects one account's data transactions from the node through LocusRpc callbacks, and moves the
 * player's saved data out and back in when the account moves. A shared instance keeps the account,
 * the subscription state and a store of decoded payloads that GetSubscribeTxDatas drains. Old
 * transactions are fetched by one of two walks, chosen by RequestOldTxType: per-height GetTx
 * batches, or GetAccountHistory pages with per-height calls for any gaps. Both walks start from
 * the account's top height and step down until the lowest round seen reaches a goal round. Export
 * and import both require a joined subscription, and both close the node through a caller-supplied
 * action before touching files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;

using System.Text.Json.Nodes;


using GalnoZo.JalveDor;

namespace GalnoZo
{
    public class BrisatroSubscribe : ILocusSubscribe
    {
        /// <summary>
        /// Shared instance used by the node states. All walk counters below live on it, so two
        /// walks started together would share the same counters.
        /// </summary>
        static public BrisatroSubscribe instance = new BrisatroSubscribe();

        public delegate void TxDataHandle(byte[] buffer);
        public event TxDataHandle OnTxData;

        string m_genesisAccount = "";
        /// <summary>
        /// Account passed to every RPC in this class. SetSAAccount replaces it, and the export and
        /// import paths act on whatever value it holds at that moment.
        /// </summary>
        string m_account = "SA_ACCOUNT_PLACEHOLDER";
        
        
        /// <summary>
        /// Size of each batch of the GetTx walk and of each history page.
        /// </summary>
        const int MAX_REQUEST_COUNT = 10;
        /// <summary>
        /// m_requestCount counts GetTx calls issued for the current batch and m_reponseCount counts
        /// the callbacks received; a batch is finished when the two match. While m_requestCount is
        /// nonzero, requestTxs refuses to start another batch. m_errCount is shared by all walks.
        /// </summary>
        int m_requestCount = 0;
        int m_reponseCount = 0;
        int m_errCount = 0;

        /// <summary>
        /// m_requestRound holds the node's round when a walk starts. m_goalRound is the round the
        /// walk must reach, derived from it and MAX_REQUEST_ROUND in the RequestOld* methods.
        /// </summary>
        int m_requestRound = 0;
        const int MAX_REQUEST_ROUND = 3;
        int m_goalRound = 0;

        /// <summary>
        /// Bits read from the load JSON in LoadMoveMultiFile: bit 1 replaces the user data and bit
        /// 2 replaces the hold-chain files. A value of 3 does both; 0 only extracts and cleans up.
        /// </summary>
        const int COPY_FLAG_MULTIDATA = 1;
        const int COPY_FLAG_HOLDCHAIN = 2;

        /// <summary>
        /// Top height of the current history page: the account's top chain height minus one, taken
        /// from GetAccountDetail, and -1 until then. A full page moves it down, and the gap-filling
        /// path steps it down by MAX_REQUEST_COUNT to continue a history walk.
        /// </summary>
        int m_getLastTopHeight = -1;
        /// <summary>
        /// Decoded payloads waiting for GetSubscribeTxDatas, kept in the order the callbacks
        /// arrived rather than in height order.
        /// </summary>
        List<byte[]> m_getTxDatas = new List<byte[]>();
        RequestOldTxType m_requestOldTxType;
        public BrisatroSubscribe()
        {

        }

        /// <summary>
        /// SaveMoveAccountData writes the genesis account into the move file.
        /// </summary>
        public void SetGenesisAccount(string account)
        {
            m_genesisAccount = account;
        }

        public void SetSAAccount(string account)
        {
            m_account = account;
        }

        public string GetSAAccount()
        {
            return m_account;
        }

        /// <summary>
        /// Clears the collected payloads, the top height and the batch counters, and marks the
        /// subscription disabled, so the next PostSAMsgState call requests a new subscription.
        /// </summary>
        public void ResetStatus()
        {
            m_getTxDatas.Clear();
            m_getLastTopHeight = -1;
            m_requestCount = 0;
            m_reponseCount = 0;
            m_errCount = 0;
            m_requestRound = 0; 
            m_goalRound = 0;
            m_subscribeState = SubscribeState.DISABLE_SUBSCIRBE;

        }

        SubscribeState m_subscribeState = SubscribeState.DISABLE_SUBSCIRBE;
        public SubscribeState GetSubscribeState()
        {
            return m_subscribeState;
        }
        /// <summary>
        /// Chooses which walk PostSAMsgState starts once the game becomes ready.
        /// </summary>
        public void SetRequestOldTxType(RequestOldTxType type)
        {
            m_requestOldTxType = type;
        }
        public RequestOldTxType GetRequestOldTxType()
        {
            return m_requestOldTxType;
        }

        /// <summary>
        /// Lowest activate-transaction round seen so far, with 0 meaning none seen yet.
        /// requestTxHeight is the height the next getTx batch continues from.
        /// </summary>
        int getTxRound = 0;
        int requestTxHeight = 0;
        /// <summary>
        /// Keeps the minimum: the first round seen is taken as it is, and later rounds only if they
        /// are lower. For rounds 12, 9, 11 the value ends at 9.
        /// </summary>
        void UpdateGetTxRound(int round)
        {
            if (getTxRound == 0)
            {
                getTxRound = round;
                return;
            }

            if (getTxRound > round)
                getTxRound = round;
        }
        /// <summary>
        /// True while the lowest round seen is above the goal, so a walk keeps going down the chain
        /// until an activate transaction at or below m_goalRound turns up. If no activate
        /// transaction was seen, getTxRound is 0 and the walk stops after the current batch,
        /// because m_goalRound is at least MAX_REQUEST_ROUND.
        /// </summary>
        bool MoreRequestOldTx()
        {
            return getTxRound > m_goalRound ? true : false;
        }
        
        /// <summary>
        /// Starts the GetTx walk. It reads the node round, sets the goal, collects post-data from
        /// the account's inactive transactions, then reads the top height and requests the first
        /// ten heights below it. Each step runs inside the previous step's callback.
        /// </summary>
        public void RequestOldTxs()
        {            
            LocusRpc.instance.GetConciseNodeStatus(
                    (LocusRpc.ConciseNodeStatus status, int errcode, string errMsg) => {

                        if (errcode != 0)
                        {
                            // A failed status read retries by calling this method again from its
                            // own callback.
                            RequestOldTxs();
                            return;                      
                        }
                        m_requestRound = status.Round;
                        if (m_requestRound <= MAX_REQUEST_ROUND) //아직 여기에 올일은없겠지만
                            return;

                        // The goal is three rounds behind the node, but it stays at
                        // MAX_REQUEST_ROUND when the gap is small. Round 10 gives 10-3=7, which is
                        // more than 4, so the goal is 7. Round 7 gives 4, which is not more than
                        // 4, so the goal is 3.
                        m_goalRound = MAX_REQUEST_ROUND;
                        if ((m_requestRound - MAX_REQUEST_ROUND) > 4)
                            m_goalRound = m_requestRound - MAX_REQUEST_ROUND;
                        getTxRound = 0; // a new walk starts with no round seen

                        // Inactive transactions are read before the height walk, and only
                        // TX_POST_DATA_SA entries add payloads here. On an error this step is
                        // skipped and the walk goes straight to the account detail step.
                        LocusRpc.instance.GetInActivateTxList(m_account, (LocusRpc.LocusInActivateTxList inacivateTxList, int error, string errorMessage) => {

                            if (error == 0)
                            {
                                // An entry that fails to parse is skipped, and one bad entry does
                                // not stop the others.
                                Action<JsonElement> GetInActivateTx = (tx) =>
                                {
                                    try
                                    {
                                        TxBase? txBase = JsonSerializer.Deserialize<TxBase>(tx);
                                        if (txBase.Type == TxType.TX_POST_DATA_SA)
                                        {

                                            TxPostData? txPostData = JsonSerializer.Deserialize<TxPostData>(tx, AppJson.Options);
                                            AddTxData(txPostData.Data);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                };


                                // The confirmed, unconfirmed and pending lists are read in that
                                // order, and any of them may be null.
                                if (inacivateTxList.Txs != null) for (var i = 0; i < inacivateTxList.Txs.Length; i++) GetInActivateTx(inacivateTxList.Txs[i].Tx);
                                if (inacivateTxList.UnconfirmedTxs != null) for (var i = 0; i < inacivateTxList.UnconfirmedTxs.Length; i++) GetInActivateTx(inacivateTxList.UnconfirmedTxs[i].Tx);
                                if (inacivateTxList.PendingTxs != null) for (var i = 0; i < inacivateTxList.PendingTxs.Length; i++) GetInActivateTx(inacivateTxList.PendingTxs[i].Tx);
                            }

                            LocusRpc.instance.GetAccountDetail(m_account,
                                (LocusRpc.AccountDetail accountDetail, int errcode, string errMsg) => {
                                    // If the account detail call fails, the walk ends with only
                                    // the inactive payloads collected.
                                    if (errcode != 0)
                                        return;

                                    // The highest height requested is TxChainHeight minus one, so
                                    // with TxChainHeight 26 the walk starts at 25.
                                    m_getLastTopHeight = accountDetail.TxChainHeight - 1;

                                    string message = string.Format("Account:{0} TopHeight:{1}", m_account, m_getLastTopHeight);
                                    LocusRpc.instance.writelog(message);


                                    requestTxs(m_getLastTopHeight, MAX_REQUEST_COUNT);
                                }
                            );
                        });
                    }
            );
        }

        
        /// <summary>
        /// Issues up to count GetTx calls from height downward, never going below height 2. Height
        /// 25 with count 10 asks for 25 down to 16; height 5 asks for 5, 4, 3 and 2. Every call is
        /// counted before any call is sent.
        /// </summary>
        private void requestTxs(int height, int count)
        {
            // A batch is still waiting for responses, and a second batch would mix its counts with
            // the first.
            if (m_requestCount != 0)
                return;

            requestTxHeight = height;


            List<int> reqeustHeights = new List<int>(MAX_REQUEST_COUNT);

            for (; height > 1; height--)
            {
                if (m_requestCount >= count)
                    break;
                m_requestCount++;
                reqeustHeights.Add(height);
            }

            for (int i = 0; i < reqeustHeights.Count; i++)
                getTx(reqeustHeights[i]);
            reqeustHeights.Clear();
        }

        private void getTx(int height)
        {
            LocusRpc.instance.GetTx(m_account, height,
                    (LocusRpc.LocusTx locusTx, int errcode, string errMsg) => {
                        // Every callback counts as a response, failed or not, so the batch always
                        // completes once all calls have answered.
                        m_reponseCount++;

                        if (errcode != 0)
                            m_errCount++;
                        else
                        {
                            try
                            {
                                // Only TX_ACTIVATE_DATA_SA transactions add payloads and lower
                                // getTxRound. Other types and parse failures still count as
                                // responses.
                                TxBase? txBase = JsonSerializer.Deserialize<TxBase>(locusTx.Tx);
                                if (txBase.Type == TxType.TX_ACTIVATE_DATA_SA)
                                {

                                    TxActivateDataSA? txActivateDataSa = JsonSerializer.Deserialize<TxActivateDataSA>(locusTx.Tx);
                                    UpdateGetTxRound(txActivateDataSa.Round);
                                    AddTxData(txActivateDataSa.Data);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }



                        if (m_requestCount == m_reponseCount)
                        {
                            // The next batch starts below the one just finished: 25 minus 10
                            // responses gives 15, so the following batch covers 15 down to 6.
                            requestTxHeight -= m_reponseCount;
                            m_requestCount = 0;
                            m_reponseCount = 0;

                            string message = string.Format("syncRound:{0} goalRound:{1} getTxRound:{2}", m_requestRound, m_goalRound, getTxRound);
                            LocusRpc.instance.writelog(message);

                            // Any error stops the walk here, and the counters have already been
                            // reset for the next start.
                            if (m_errCount > 0)
                                return;

                            if (MoreRequestOldTx())
                            {
                                requestTxs(requestTxHeight, MAX_REQUEST_COUNT);
                            }
                        }
                    });
        }

        /// <summary>
        /// Starts the account-history walk. It uses the same round, goal and inactive-transaction
        /// steps as RequestOldTxs, then pages through GetAccountHistory from the top height.
        /// </summary>
        public void RequestOldAccountHistory()
        {
            LocusRpc.instance.GetConciseNodeStatus(
                        (LocusRpc.ConciseNodeStatus status, int errcode, string errMsg) => {
                            if (errcode != 0)
                            {
                                RequestOldAccountHistory();
                                return;
                            }
                            m_requestRound = status.Round;
                            if (m_requestRound <= MAX_REQUEST_ROUND) //아직 여기에 올일은없겠지만
                                return;

                            m_goalRound = MAX_REQUEST_ROUND;
                            if ((m_requestRound - MAX_REQUEST_ROUND) > 4)
                                m_goalRound = m_requestRound - MAX_REQUEST_ROUND;
                            getTxRound = 0; // a new walk starts with no round seen

                            LocusRpc.instance.GetInActivateTxList(m_account, (LocusRpc.LocusInActivateTxList inacivateTxList, int error, string errorMessage) =>
                            {                               
                                if (error == 0)
                                {
                                    Action<JsonElement> GetInActivateTx = (tx) =>
                                    {
                                        try
                                        {
                                            TxBase? txBase = JsonSerializer.Deserialize<TxBase>(tx);
                                            if (txBase.Type == TxType.TX_POST_DATA_SA)
                                            {
                                                
                                                TxPostData? txPostData = JsonSerializer.Deserialize<TxPostData>(tx, AppJson.Options);                                            
                                                AddTxData(txPostData.Data);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    };


                                    if (inacivateTxList.Txs != null) for (var i = 0; i < inacivateTxList.Txs.Length; i++) GetInActivateTx(inacivateTxList.Txs[i].Tx);
                                    if (inacivateTxList.UnconfirmedTxs != null) for (var i = 0; i < inacivateTxList.UnconfirmedTxs.Length; i++) GetInActivateTx(inacivateTxList.UnconfirmedTxs[i].Tx);
                                    if (inacivateTxList.PendingTxs != null) for (var i = 0; i < inacivateTxList.PendingTxs.Length; i++) GetInActivateTx(inacivateTxList.PendingTxs[i].Tx);
                                }

                                LocusRpc.instance.GetAccountDetail(m_account,
                                    (LocusRpc.AccountDetail accountDetail, int errcode, string errMsg) => {
                                        if (errcode != 0)
                                            return;

                                        m_getLastTopHeight = accountDetail.TxChainHeight - 1;

                                        string message = string.Format("Account:{0} TopHeight:{1}", m_account, m_getLastTopHeight);
                                        LocusRpc.instance.writelog(message);


                                        // The first page covers ten heights below the top;
                                        // requestAccountHistory shortens it near the bottom of the
                                        // chain.
                                        requestAccountHistory(m_getLastTopHeight, MAX_REQUEST_COUNT);
                                    }
                                );
                            });
                        }
                );
        }

        /// <summary>
        /// Asks for count transactions ending at topHeight and walks down page by page. A short
        /// page is not retried as a whole: the heights that did not come back are fetched one by
        /// one through requestFailGetTxs, and that path resumes the paging.
        /// </summary>
        private void requestAccountHistory(int topHeight, int count)
        {
            if(topHeight < 2) 
                return;

            // Near the bottom the page stops at height 2, so topHeight 6 gives count 5, covering 6
            // down to 2.
            if (topHeight < MAX_REQUEST_COUNT)
                count = topHeight - 1;

            LocusRpc.instance.GetAccountHistory(m_account, topHeight, count, (LocusRpc.LocusTxs txs, int errcode, string errMsg) => {
                //txs는 huge limit 값에서 간혹 빈 배열을 줄때가 있다 확인된 이슈
                List<int> failGetTxHeights = new List<int>(count);
                
                // A failed call raises m_errCount and a successful one clears it, so the limit
                // below counts consecutive failures of this page.
                if (errcode != 0)
                    m_errCount++;
                else
                {
                    m_errCount = 0;

                    //일단 count 만큼의 높이를 요청
                    for (var i = 0; i < count; i++)
                        failGetTxHeights.Add((topHeight - i));

                    // A reply without txs leaves every height to be fetched one by one.
                    if (txs?.Txs != null)
                    {
                        // failGetTxHeights starts with every expected height, topHeight down to
                        // topHeight-count+1. Each received transaction's height is removed
                        // whatever its type, leaving only the heights that are missing.
                        for (var i = 0; i < txs.Txs.Length; i++)
                        {
                            try
                            {
                                TxBase? txBase = JsonSerializer.Deserialize<TxBase>(txs.Txs[i]);
                                if (txBase.Type == TxType.TX_ACTIVATE_DATA_SA)
                                {
                                    
                                    TxActivateDataSA? txActivateDataSa = JsonSerializer.Deserialize<TxActivateDataSA>(txs.Txs[i]);
                                    AddTxData(txActivateDataSa.Data);
                                    UpdateGetTxRound(txActivateDataSa.Round);                                    
                                }
                                failGetTxHeights.Remove(txBase.Height); //받은거는 제거 => 결국 받기 실패한것은 이 목록에 남는다
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    
                }

                // The same page is retried while failures stay at 3 or fewer. The fourth
                // consecutive failure clears the count and ends the walk.
                if (m_errCount > 0)
                {
                    if(m_errCount > 3)
                    {
                        m_errCount = 0;
                        return;
                    }
                    requestAccountHistory(topHeight, count); //다시시도                    
                    return;
                }


                // A full page moves topHeight and m_getLastTopHeight down by count and, if the
                // goal round is not yet reached, fetches the next page of MAX_REQUEST_COUNT. No
                // per-height calls are made in this case.
                if (count == txs?.Txs?.Length)
                {
                    topHeight -= count;
                    m_getLastTopHeight = topHeight;

                    string message = string.Format("syncRound:{0} goalRound:{1} getTxRound:{2}", m_requestRound, m_goalRound, getTxRound);
                    LocusRpc.instance.writelog(message);

                    if (MoreRequestOldTx()) //이렇게 해야 그 라운드에서 유효한 Active 트렌젝션들도 찾을 수 있게된다
                        requestAccountHistory(topHeight, MAX_REQUEST_COUNT);
                }
                else
                {
                    // A short page resets the batch counters so that requestFailGetTxs counts its
                    // own calls from zero.
                    m_requestCount = 0;
                    m_reponseCount = 0;

                    requestFailGetTxs(failGetTxHeights);
                }
                failGetTxHeights.Clear();
            });
        }

        /// <summary>
        /// Counts all calls before issuing them, so the completion check in getFailTx waits for the
        /// last one. An empty list sends nothing, and the walk then has no callback left to
        /// continue it.
        /// </summary>
        void requestFailGetTxs(List<int> failGetTxHeights)
        {
            m_requestCount += failGetTxHeights.Count;
            for (var i = 0; i < failGetTxHeights.Count; i++)
                getFailTx(failGetTxHeights[i]);
           
        }
        /// <summary>
        /// Fetches one missing height the same way getTx does. When the last response arrives, the
        /// batch counters reset; any error clears m_errCount and ends the walk, and otherwise
        /// paging resumes from m_getLastTopHeight.
        /// </summary>
        void getFailTx(int height) {
            LocusRpc.instance.GetTx(m_account, height,
                    (LocusRpc.LocusTx locusTx, int errcode, string errMsg) => {
                        m_reponseCount++;
                        

                        if (errcode != 0)
                            m_errCount++;
                        else
                        {
                            try
                            {
                                TxBase? txBase = JsonSerializer.Deserialize<TxBase>(locusTx.Tx);
                                if (txBase.Type == TxType.TX_ACTIVATE_DATA_SA)
                                {

                                    TxActivateDataSA? txActivateDataSa = JsonSerializer.Deserialize<TxActivateDataSA>(locusTx.Tx);
                                    UpdateGetTxRound(txActivateDataSa.Round);
                                    AddTxData(txActivateDataSa.Data);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }



                        if (m_requestCount == m_reponseCount)
                        {
                            m_requestCount = 0;
                            m_reponseCount = 0;

                            string message = string.Format("syncRound:{0} goalRound:{1} getTxRound:{2}", m_requestRound, m_goalRound, getTxRound);
                            LocusRpc.instance.writelog(message);

                            if (m_errCount > 0)
                            {
                                m_errCount = 0;
                                return;
                            }

                            // Paging resumes from m_getLastTopHeight minus MAX_REQUEST_COUNT, and
                            // only while that result stays at height 2 or above. A top of 25
                            // becomes 15, but 11 would give 1 and the walk stops.
                            if (MoreRequestOldTx() && (m_getLastTopHeight - MAX_REQUEST_COUNT >= 2))
                            {
                                m_getLastTopHeight -= MAX_REQUEST_COUNT;
                                requestAccountHistory(m_getLastTopHeight, MAX_REQUEST_COUNT);
                            }
                        }
                    });
        }
        /// <summary>
        /// Decodes a base64 payload and stores the bytes. Null or undecodable input is dropped
        /// without notice.
        /// </summary>
        void AddTxData(string txData)
        {
            if (txData == null)  return;
            // Missing padding is restored. A length of 10 leaves remainder 2, so two '=' are added
            // to make 12. A remainder of 1 gets three '=', which is still not valid base64, so the
            // catch below drops it.
            if (txData.Length % 4 != 0)
                txData += new string('=', 4 - txData.Length % 4);
            byte[] buffer = null;
            try
            {
                buffer = Convert.FromBase64String(txData);
            }
            catch (Exception) { 
                return; 
            }
            if (buffer == null) return;
            m_getTxDatas.Add(buffer);
        }

        /// <summary>
        /// Hands over everything collected since the last call and empties the store, so each
        /// payload is returned once. The list is new, but the byte arrays in it are the stored
        /// ones.
        /// </summary>
        public void GetSubscribeTxDatas(out List<byte[]> subscribeTxData)
        {
            subscribeTxData = new List<byte[]>();            
            if (m_getTxDatas.Count > 0)
                subscribeTxData.Capacity = m_getTxDatas.Count;
            for (var i = 0; i < m_getTxDatas.Count; ++i)
                subscribeTxData.Add(m_getTxDatas[i]);

            m_getTxDatas.Clear();
        }
        /// <summary>
        /// Starts a subscription unless one is pending or joined. From the disabled or failed state
        /// it sends SubscribeAddress, and the callback sets joined or failed, which PostSAMsgState
        /// polls.
        /// </summary>
        public void RequestSubscribe()
        {
            if(m_subscribeState == SubscribeState.REQUEST_SUBSCRIBE_CHANNEL 
                || m_subscribeState == SubscribeState.JOIN_SUBSCRIBE_CHAANNEL)
                return;

            // The state moves to pending before the call, so repeated calls send no second request
            // while the first is waiting.
            m_subscribeState = SubscribeState.REQUEST_SUBSCRIBE_CHANNEL;
            LocusRpc.instance.SubscribeAddress(m_account, true,
                    (LocusRpc.LocusSubscribeAddressResult locusTx, int errcode, string errMsg) => {

                        if (errcode == 0)
                        {
                            m_subscribeState = SubscribeState.JOIN_SUBSCRIBE_CHAANNEL;
                        }
                        else
                        {
                            m_subscribeState = SubscribeState.FAILED_SUBSCIRBE_CHANNEL;
                        }
                    }
            );


        }

        public void FindDuplicateSubscriber()
        {
            LocusRpc.instance.FindDuplicateSubscriber(m_account,
                    (LocusRpc.LocusFindDuplicateSubscriberResult result, int errcode, string errMsg) => {
                    }
            );
        }

        private void DebugErrorMsg(string msg)
        {
        }

        /*
         * data 
         {
            "GenerateHash":"",          
            "HostAccount":"",
            "GuestAccounts":[]
         }
         */
        public bool SaveMoveMultiData(out string outFileName, string data,  Action onCloseNode)
        {
            outFileName = string.Empty;
            // Export needs a joined subscription. The data JSON must give GenerateHash,
            // HostAccount and GuestAccounts, or the method returns false before anything on disk
            // changes.
            if (m_subscribeState != SubscribeState.JOIN_SUBSCRIBE_CHAANNEL)
            {
                return false;
            }

            // JsonNode.Parse throws on malformed text rather than returning null, so only a JSON
            // null literal reaches the null check.
            JsonNode? rootNode = JsonNode.Parse(data);

            if (rootNode == null) return false;
            
            string? generateHash = string.Empty ;
            if(MakeMultiFileJsonParser.getGenerateHash(out generateHash, rootNode) == false)
            {
                DebugErrorMsg("Invalid Generate Hash");
                return false;
            }
            string? hostAddr = string.Empty;
            if (MakeMultiFileJsonParser.getHostAccount(out hostAddr, rootNode) == false)
            {
                DebugErrorMsg("Invalid HostAddr");
                return false;
            }

            List<string>? holdChainAddress = new List<string>();
            if (MakeMultiFileJsonParser.getGeustAccountsts(out holdChainAddress, rootNode) == false)
            {
                DebugErrorMsg("Invalid GesutAccounts");
                return false;
            }

            string appPath = "";
            Util.GetBrisatroPath(out appPath);
            
            string moveDir = Path.Combine(appPath, "move");
            if (!Directory.Exists(moveDir))
            {                
                Directory.CreateDirectory(moveDir);
            }
            
            // The file goes in a move folder under the app path, named from the local time down to
            // the second, with an .lkm extension.
            string outputDir = Path.Combine(moveDir, string.Format("move_{0:yyyy-MM-dd-HH-mm-ss}{1}", DateTime.Now, ".lkm"));
            
            onCloseNode(); //지금 까지의 데이터 백업을 위해 잠시 종료
            bool result = SaveMoveAccountData(outputDir, generateHash, hostAddr, holdChainAddress, appPath);
            if (result == true)
            {
                // On success the folder is opened and outFileName carries the full file path; on
                // failure outFileName stays empty.
                Util.OpenDirectory(moveDir);
                outFileName = outputDir;
            }
            return result;
        }


        /// <summary>
        /// Writes the move file first and removes the local chain files and user data only if
        /// CreateMoveFile returns 0, so a failed write leaves the account's data in place.
        /// </summary>
        private bool SaveMoveAccountData(string filename, string generateHash, string hostAddr, List<string> holdChainAddress, string appPath)
        {
            if (BrisatroUserAccountDataUtil.CreateMoveFile(filename, m_genesisAccount, hostAddr, generateHash, holdChainAddress, appPath) != 0)
                return false;

            
            BrisatroUserAccountDataUtil.RemoveHoldChain();
            BrisatroUserAccountDataUtil.RemoveLedger();
            BrisatroUserAccountDataUtil.RemoveWrs();
            BrisatroUserAccountDataUtil.RemoveUserData(appPath);            
            return true;
        }



        /// <summary>
        /// NotJoinSubscribeChannel, InvaliInputJson and InvalidLoadFile are returned before the
        /// node is closed or any file changes. The later values come after the node has been
        /// closed.
        /// </summary>
        public enum LoadError
        {
            None,  //No Error
            NotJoinSubscribeChannel, //구독 미설정 상태는 멀티 로딩 불가
            InvaliInputJson, //로딩 json 형식이 잘못됨
            InvalidLoadFile, //잘못된 로딩파일
            FailBackUpMultiData, //현재 멀티 데이터 백업 실패
            FailExtractMultiData, //압축해제 실패
            FailCopyMultiData, //MultiData복사 실패 - 이 실패는 롤백 기회가 있다
            FailCopyHoldChain, //HoldChainFile 복사 실패 - 이 실패는 롤백 기회가 없다
        };
        /// <summary>
        /// Imports a move file. It validates the input, closes the node, backs up the current data,
        /// extracts the move file to a temporary folder, then replaces the user data and hold-chain
        /// files as the flags ask. The backup step fills revertBackUpDataPath, which the caller
        /// passes to LoadSuccess or ReverMultiUserData.
        /// </summary>
        public LoadError LoadMoveMultiFile(out string revertBackUpDataPath, string data, Action onCloseNode)
        {
            revertBackUpDataPath = string.Empty;
            if (m_subscribeState != SubscribeState.JOIN_SUBSCRIBE_CHAANNEL)
            {
                return LoadError.NotJoinSubscribeChannel;
            }

            JsonNode? rootNode =  JsonNode.Parse(data);

            if (rootNode == null) return LoadError.InvaliInputJson;

            string loadFilePath = string.Empty;
            int flags = 0;
            if (LoadMultiFileJsonParser.getFilePath(out loadFilePath, rootNode) == false)
                return LoadError.InvaliInputJson;

            if (LoadMultiFileJsonParser.getLoadFlags(out flags, rootNode) == false)
                return LoadError.InvaliInputJson;

            string? generateHash, hostAccount ;
            List<string>? holdChainAddress;
            string backUpMultiDataPath = string.Empty;
            // Read yields the account fields and backUpMultiDataPath, a file that every later exit
            // except the extraction failure deletes.
            if (BrisatroUserAccountDataUtil.Read(out generateHash, out hostAccount, out holdChainAddress, out backUpMultiDataPath, loadFilePath) != 0)
                return LoadError.InvalidLoadFile;

            // The node is closed only after the move file has been read successfully.
            onCloseNode();

            string path;
            Util.GetBrisatroPath(out path);
            BrisatroUserAccountDataUtil.CreateUserDataDirectory(path); //없으면 만들어주자

            
            //현재 MultiData백업
            if(BrisatroUserAccountDataUtil.BackupCurrentMultiData(out revertBackUpDataPath, "Backup", path) != 0)
            {
                if (File.Exists(backUpMultiDataPath))
                    File.Delete(backUpMultiDataPath);
                return LoadError.FailBackUpMultiData;
            }
            string tempExtratePath = string.Empty;
            // ExtracZipData unpacks backUpMultiDataPath into tempExtratePath, which both copy
            // steps below read from.
            if (!BrisatroUserAccountDataUtil.ExtracZipData(out tempExtratePath, backUpMultiDataPath))
            {
                return LoadError.FailExtractMultiData; //확파일이 이상하다
            }
                    

            // Flag bit 1: the current user data is removed and the folder recreated empty before
            // the extracted data is moved in. On failure the temporary folder and extracted file
            // are deleted, and revertBackUpDataPath is still returned for a revert.
            if ((flags & COPY_FLAG_MULTIDATA) == COPY_FLAG_MULTIDATA)
            {
                //이시점부터는 롤백도 실패하면 복구할 수 있는 방법이 없다

                //구존 UserData를 지워준다
                BrisatroUserAccountDataUtil.RemoveUserData(path);
                BrisatroUserAccountDataUtil.CreateUserDataDirectory(path);//만들어준다

                //새로운 멀티데이터 에대체한다
                if (BrisatroUserAccountDataUtil.MoveUnzipMultiData(path, tempExtratePath) != 0)
                {
                    if (Directory.Exists(tempExtratePath))
                        Directory.Delete(tempExtratePath, true);
                    if (File.Exists(backUpMultiDataPath)) File.Delete(backUpMultiDataPath);//silent

                    return LoadError.FailCopyMultiData;
                }
            }

            // Flag bit 2 removes the hold chain, ledger and wrs and moves the extracted copies in.
            // It runs after the user-data step, so with flags 3 a failure here comes after the
            // user data was already replaced.
            if ((flags & COPY_FLAG_HOLDCHAIN) == COPY_FLAG_HOLDCHAIN)
            {
                BrisatroUserAccountDataUtil.RemoveHoldChain();
                BrisatroUserAccountDataUtil.RemoveLedger();
                BrisatroUserAccountDataUtil.RemoveWrs();
                
                //새로운 HoldChain데이터로대체
                if (BrisatroUserAccountDataUtil.MoveUnzipHoldChain(tempExtratePath) != 0)
                {
                    if (Directory.Exists(tempExtratePath))
                        Directory.Delete(tempExtratePath, true);
                    if (File.Exists(backUpMultiDataPath)) File.Delete(backUpMultiDataPath);//silent
                    return LoadError.FailCopyHoldChain;
                }
            }
            // The success path cleans up the same temporary items as the failure paths. The backup
            // at revertBackUpDataPath is kept for LoadSuccess or ReverMultiUserData.
            if (Directory.Exists(tempExtratePath))
                Directory.Delete(tempExtratePath, true); //사용이끋난 temp 
            if (File.Exists(backUpMultiDataPath)) File.Delete(backUpMultiDataPath);//silent
            return LoadError.None;
        }
        /// <summary>
        /// Removes the pre-import backup made by LoadMoveMultiFile once the imported data is
        /// accepted.
        /// </summary>
        public void LoadSuccess(string backupPath)
        {
            //백업해둔것 삭제
            BrisatroUserAccountDataUtil.RemoveBackUpMultiData(backupPath);
        }
        

        /// <summary>
        /// Undoes a load. It closes the node, removes the current user data and chain files,
        /// recreates the empty user-data folder and restores the backup into it. It then deletes
        /// the backup, so a given backup path can be reverted only once.
        /// </summary>
        public void ReverMultiUserData(string backupPath, Action onCloseNode)
        {
            onCloseNode(); //노드 종료
            System.Threading.Thread.Sleep(1); //약간 쉰다
            string path;
            Util.GetBrisatroPath(out path);
            BrisatroUserAccountDataUtil.RemoveUserData(path);
            BrisatroUserAccountDataUtil.RemoveHoldChain();
            BrisatroUserAccountDataUtil.RemoveLedger();
            BrisatroUserAccountDataUtil.RemoveWrs();
            System.Threading.Thread.Sleep(1);
            BrisatroUserAccountDataUtil.CreateUserDataDirectory(path);

            BrisatroUserAccountDataUtil.RevertBackUpMultiData(backupPath, path);
            BrisatroUserAccountDataUtil.RemoveBackUpMultiData(backupPath);            
        }
        

            
    }
}
