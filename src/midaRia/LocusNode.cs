/*
 * The node's start options. RunNode sets the ones a preset gives, and ToJson turns them into the
 * UTF-8 JSON that NodeManager.StartNodeWithOptionsJson hands to the node; an option that was never
 * set is left out.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace midaRia
{
    /// <summary>
    /// Holds StartArgument, which gathers node start options in a JSON object keyed by option name
    /// and serializes them as UTF-8 bytes. Each setter writes one key, so calling it again replaces
    /// the earlier value. The flag setters can only write true, so a flag that was never set is
    /// left out rather than sent as false.
    /// </summary>
    public static class LocusNode
    {
        public class StartArgument
        {
            /// <summary>
            /// Starts empty, so ToJson before any setter gives the bytes of "{}".
            /// </summary>
            private JsonObject m_options = new JsonObject();

            public void SetKeystorePwd(string keystorePwd)
            {
                m_options["KeystorePwd"] = keystorePwd;
            }

            public void SetGame()
            {
                m_options["Game"] = true;
            }

            public void SetVmeImport()
            {
                m_options["VmeImport"] = true;
            }

            public void SetCreateHost()
            {
                m_options["CreateHost"] = true;
            }

            public void SetBootAddr(string bootAddr)
            {
                m_options["BootAddr"] = bootAddr;
            }

            public void SetAddrMan(string addrMan)
            {
                m_options["AddrMan"] = addrMan;
            }

            public void SetMemo(string memo)
            {
                m_options["Memo"] = memo;
            }

            public void SetNetworkId(string networkId)
            {
                m_options["NetworkId"] = networkId;
            }

            /// <summary>
            /// The preset's build time goes out under the key DevBuild.
            /// </summary>
            public void SetDevBuild(string buildTime)
            {
                m_options["DevBuild"] = buildTime;
            }

            public void SetChargeUrl(string chargeUrl)
            {
                m_options["ChargeUrl"] = chargeUrl;
            }

            public void SetTcpServerIPPort(string tcpServerIPPort)
            {
                m_options["TcpServerIPPort"] = tcpServerIPPort;
            }

            /// <summary>
            /// Stored as a JSON number, unlike the string options; for example, 8545 serializes as
            /// "RpcPort":8545.
            /// </summary>
            public void SetRpcPort(int rpcPort)
            {
                m_options["RpcPort"] = rpcPort;
            }

            public void SetDataPath(string dataPath)
            {
                m_options["DataPath"] = dataPath;
            }

            /// <summary>
            /// Serializes the options set so far into a new array, so setter calls made afterwards
            /// don't change bytes already returned.
            /// </summary>
            public byte[] ToJson()
            {
                return Encoding.UTF8.GetBytes(m_options.ToJsonString());
            }
        }
    }
}
