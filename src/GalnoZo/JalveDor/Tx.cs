/*
 * Shapes of the chain transactions that the subscription walks read from the node's replies. Every
 * tx carries its Type and its Height in the account's chain; post-data and activate-data txs also
 * carry their payload as base64 in Data, and an activate-data tx the Round it was activated in.
 * Property names are matched case-sensitively when read with default JSON options.
 */
namespace GalnoZo.JalveDor
{
    /// <summary>
    /// Numeric values of a tx's Type field, only the kinds the subscription walks look for.
    /// </summary>
    public enum TxType
    {
        TX_POST_DATA_SA = 1,
        TX_ACTIVATE_DATA_SA = 2,
    }

    public class TxBase
    {
        public TxType Type { get; set; }
        public int Height { get; set; }
    }

    public class TxPostData : TxBase
    {
        public string Data { get; set; }
    }

    public class TxActivateDataSA : TxBase
    {
        public int Round { get; set; }
        public string Data { get; set; }
    }
}
