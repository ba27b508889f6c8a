/*
 * Subscription types for a game chain. SubscribeState tracks a channel subscription from disabled
 * through requested to joined or failed. ILocusSubscribe sets an account, reports subscription
 * state and fetches old transactions or account history. ILocusSubscribeContext pairs each poll
 * call with a getter that hands back the collected callback data.
 */
using System.Collections.Generic;

namespace GalnoZo
{
    public enum SubscribeState
    {
        DISABLE_SUBSCIRBE,
        REQUEST_SUBSCRIBE_CHANNEL,
        JOIN_SUBSCRIBE_CHAANNEL,
        FAILED_SUBSCIRBE_CHANNEL,
    }

    public enum RequestOldTxType
    {
        ACCOUNT_HISTORY,
        GET_TX,
        /// <summary>
        /// Has value 2, which equals the number of members declared before it.
        /// </summary>
        MaxRequestOldTxType,
    }

    interface ILocusSubscribe
    {
        void SetSAAccount(string account);
        string GetSAAccount();

        SubscribeState GetSubscribeState();

        void SetRequestOldTxType(RequestOldTxType type);
        RequestOldTxType GetRequestOldTxType();

        void RequestOldTxs();   //this function take much time
        void RequestOldAccountHistory();
    }

    

    public interface ILocusSubscribeContext
    {
        void PollSubscribeTxData();

        ///<summary>
        ///GetPollTxDatas 데이터 수신 Locus Callback Data와 1:1 대응
        ///</summary>
        ///<exception cref="ArgumentOutOfRangeException"></exception>
        void GetPollSubscribeTxData(out List<LocusSubscribeCallBackData> outLocusSubscribeCallbackDatas);

        void PollSubsribeMsg();


        ///<summary>
        ///GetPollTxDatas 데이터 수신 Locus Callback Data와 1:1 대응
        ///</summary>
        ///<exception cref="ArgumentOutOfRangeException"></exception>
        void GetPollSubscirbeMsg(out List<LocusSubscribeCallBackData> outLocusSubscribeCallbackDatas);
    }

    interface ILocusTxActiveDataSaConvert
    {
        byte[] ConvertData(string data);
    }
}
