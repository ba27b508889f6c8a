/*
 * The node start settings of one preset; RunNode reads them into LocusNode.StartArgument. Every
 * string starts empty, since RunNode reads their lengths.
 */
namespace JalveDor
{
    public class JalveDorStartPresetInfo
    {
        public bool game { get; set; }
        public bool vmeImport { get; set; }
        public bool createHost { get; set; }
        public int rpcPort { get; set; }
        public string bootAddr { get; set; } = "";
        public string addrMan { get; set; } = "";
        public string chargeUrl { get; set; } = "";
        public string memo { get; set; } = "";
        public string networkId { get; set; } = "";
        public string buildTime { get; set; } = "";
        public string dataPath { get; set; } = "";
        public string tcpServerIPPort { get; set; } = "";
        public string explorerUrl { get; set; } = "";
        public string latestNodeVersionUrl { get; set; } = "";
        public string latestNodeVersionFName { get; set; } = "";
        public string keystorePwd { get; set; } = "";
    }
}
