/*
 * Node version checks of both preset kinds and the lcnode.dll auto-update, against a stand-in
 * download host. Each test runs in a fresh temporary working directory: lcnode.dll is hashed there,
 * and on Linux (no backslash in the process path) the version classes save their file there too.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GalnoZo;
using Gamechain;
using Stubs;
using Xunit;

namespace JalveDor.Tests
{
    public class NodeVersionTests : InTempDirectory
    {
        /// <summary>
        /// One host per test instance, so a path registered with Put in one test is never served in
        /// another; the host's Url is the base that the version classes and downloads resolve file
        /// names against.
        /// </summary>
        readonly StandInWebHost host = new StandInWebHost();

        /// <summary>
        /// The host is disposed first, and then the base class puts back the old working directory
        /// and deletes the temporary one.
        /// </summary>
        public override void Dispose()
        {
            host.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Gives the MD5 as lower-case hex text, and the tests compare it directly with the
        /// NodeHash values read back and with common.GetFileHash, so both must use this same
        /// format.
        /// </summary>
        static string Md5(byte[] data)
        {
            return Convert.ToHexStringLower(MD5.HashData(data));
        }

        /// <summary>
        /// buildTime goes in unquoted, so the caller chooses a JSON number ("520") or a string
        /// ("\"testnet2-1\""); the last synth account, "sa2", is the one GetGameSubscribeAccount is
        /// expected to return.
        /// </summary>
        static string Record(string buildTime, int baseTime, string hash)
        {
            return "{\"BuildTime\":" + buildTime + ",\"BaseTime\":" + baseTime + ",\"NodeHash\":\"" + hash
                + "\",\"SynthAccounts\":[\"sa1\",\"sa2\"]}";
        }

        // Both version classes have the same members, so one walk covers both; buildTime is the
        // JSON value each kind of preset serves, text what GetBuildTime gives back.
        [Theory]
        [InlineData(false, "520", "520")]
        [InlineData(true, "\"testnet2-1\"", "testnet2-1")]
        public void VersionCheckSavesAndComparesTheDownloadedRecord(bool ns, string buildTime, string text)
        {
            // The first record carries this file's hash, so the first comparison reports Equal.
            byte[] dll = Encoding.UTF8.GetBytes("node library");
            File.WriteAllBytes("lcnode.dll", dll);
            // The dynamic calls work on both classes through their shared member names, with no
            // common type needed.
            Func<dynamic> make = () => ns ? (dynamic)new LocusGetLatestNodeVersionNS() : new LocusGetLatestNodeVersion();
            host.Put("/v.json", Record(buildTime, 100, Md5(dll)));

            dynamic first = make();
            first.SetUrl(host.Url);
            first.SetLatestFName("v.json");
            // Nothing is saved yet in the fresh directory, so loading reports false.
            Assert.False(first.load_save_version());
            first.DownloadNewNodeVersionInfo();
            Assert.Equal(NODE_VERSION_UPDATE_ERROR.NO_ERROR, first.LatestNodeVerionUpdateError);
            // With no saved version, the download counts as FORCE_UPDATE.
            Assert.Equal(NODE_UPDATE_STATE.FORCE_UPDATE, first.CompareSavedVersionAndDownloadVerssion());
            Assert.Equal(NODE_DLL_COMPARE.Equal, first.GetNodeDllCompare());
            first.SaveRecentltyDownloadVersionInfo();
            // Saved, the download leaves nothing newer and no hash to match.
            Assert.Equal(NODE_UPDATE_STATE.NO_UPDATE, first.CompareSavedVersionAndDownloadVerssion());
            Assert.Equal(NODE_DLL_COMPARE.NotEqual, first.GetNodeDllCompare());
            Assert.Equal(text, first.GetBuildTime());
            // sa2 is the second of the record's two SynthAccounts.
            Assert.Equal("sa2", first.GetGameSubscribeAccount());

            // A second instance reads back the file that first saved, so the build time is known
            // before any download.
            dynamic next = make();
            next.SetUrl(host.Url);
            next.SetLatestFName("v.json");
            Assert.True(next.load_save_version());
            Assert.Equal(text, next.GetBuildTime());
            next.DownloadNewNodeVersionInfo();
            Assert.Equal(NODE_UPDATE_STATE.NO_UPDATE, next.CompareSavedVersionAndDownloadVerssion());
            // Same build time, BaseTime 100 raised to 120 and a hash unlike the local file: this
            // record is expected to give SELECT_UPDATE, not FORCE_UPDATE.
            host.Put("/v.json", Record(buildTime, 120, "0123"));
            next.DownloadNewNodeVersionInfo();
            Assert.Equal(NODE_UPDATE_STATE.SELECT_UPDATE, next.CompareSavedVersionAndDownloadVerssion());
            Assert.Equal(NODE_DLL_COMPARE.NotEqual, next.GetNodeDllCompare());

            // An unregistered path is expected to give HTTP_FAILED, and a cut-off JSON text to
            // give JSON_PARSING_ERROR.
            next.SetLatestFName("missing.json");
            next.DownloadNewNodeVersionInfo();
            Assert.Equal(NODE_VERSION_UPDATE_ERROR.HTTP_FAILED, next.LatestNodeVerionUpdateError);
            host.Put("/bad.json", "{\"BuildTime\":");
            next.SetLatestFName("bad.json");
            next.DownloadNewNodeVersionInfo();
            Assert.Equal(NODE_VERSION_UPDATE_ERROR.JSON_PARSING_ERROR, next.LatestNodeVerionUpdateError);
        }

        [Fact]
        public async Task AutoUpdateFetchesTheNamedZipAndExtractsOnlyLcnode()
        {
            byte[] dll = Encoding.UTF8.GetBytes("new node library");
            // Both entries sit under "node/" with the same bytes, so the later check shows that
            // extraction keeps only the named file and drops the folder.
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string name in new[] { "lcnode.dll", "readme.txt" })
                {
                    using (Stream entry = archive.CreateEntry("node/" + name).Open())
                        entry.Write(dll);
                }
            }
            host.Put("/node.zip", zip.ToArray());
            // This record has a string BuildTime, a NetworkID and a DownloadURL that points back
            // at the zip on the same host.
            host.Put("/versions.json", "{\"BuildTime\":\"testnet2-1\",\"NetworkID\":\"60092\",\"NodeHash\":\"" + Md5(dll)
                + "\",\"DownloadURL\":\"" + host.Url + "/node.zip\"}");
            // The old bytes make the local hash differ from NodeHash, which the NotEqual check
            // below depends on.
            File.WriteAllText("lcnode.dll", "old node library");
            // A game-chain preset's record, with a numeric BuildTime, is read as well.
            host.Put("/latest_node_version.json", "{\"BuildTime\":1080,\"BaseTime\":300,\"NodeHash\":\"" + Md5(dll)
                + "\",\"SynthAccounts\":[\"SA_G\"],\"DownloadURL\":\"" + host.Url + "/node.zip\"}");
            common.SetDownloadInfo(host.Url, "latest_node_version.json");
            Assert.True(LauncherFunction.IsUpdateNodeInfo(out common.NodeVersion game, false));
            // A numeric BuildTime reads back as "1080" through ToString.
            Assert.Equal(("1080", Md5(dll)), (game.BuildTime.ToString(), game.NodeHash));
            common.SetDownloadInfo(host.Url, "versions.json");

            Assert.True(LauncherFunction.IsUpdateNodeInfo(out common.NodeVersion latest, false));
            Assert.Equal("testnet2-1", latest.BuildTime.ToString());
            Assert.Equal("60092", latest.NetworkID);
            Assert.NotEqual(latest.NodeHash, common.GetFileHash(common.lcnodeFile));
            common.DownloadClsss info = new common.DownloadClsss(latest.DownloadURL, Path.GetFullPath("download.temp"));
            await common.TaskDownLoad(info);
            Assert.Null(info.exception);
            Directory.CreateDirectory("out");
            // With the name list { "lcnode.dll" }, out should end up holding that file alone at
            // its top level.
            Assert.True(common.ExtractToDirectory(info.DestPath, "out", true, new[] { "lcnode.dll" }));
            Assert.Equal(new[] { Path.Combine("out", "lcnode.dll") }, Directory.GetFileSystemEntries("out"));
            // A matching hash shows that the extracted bytes are the same ones that were packed.
            Assert.Equal(latest.NodeHash, common.GetFileHash(Path.Combine("out", "lcnode.dll")));
        }

        [Fact]
        public async Task AutoUpdateFailuresAndUnchangedSavedVersion()
        {
            // This path is not registered, so the download records an exception and leaves no file
            // at DestPath.
            common.DownloadClsss info = new common.DownloadClsss(host.Url + "/none.zip", Path.GetFullPath("download.temp"));
            await common.TaskDownLoad(info);
            Assert.NotNull(info.exception);
            Assert.False(File.Exists(info.DestPath));

            common.SetDownloadInfo(host.Url, "versions.json");
            // versions.json is not served yet in this test, so the call gives false and a null out
            // value; cut-off JSON gives the same result.
            Assert.False(LauncherFunction.IsUpdateNodeInfo(out common.NodeVersion latest, true));
            Assert.Null(latest);
            host.Put("/versions.json", "{\"BuildTime\":");
            Assert.False(LauncherFunction.IsUpdateNodeInfo(out latest, true));
            Assert.Null(latest);

            // Once the download is saved, the same file again is no update; a changed one is.
            host.Put("/versions.json", "{\"BuildTime\":\"b1\",\"NetworkID\":\"1\"}");
            Assert.True(LauncherFunction.IsUpdateNodeInfo(out latest, true));
            // Copying the new file over the saved one counts as saving it; the next call then
            // gives false but still fills latest with b1.
            File.Copy(common.newNodeVersionFile, common.nodeVersionFile);
            Assert.False(LauncherFunction.IsUpdateNodeInfo(out latest, true));
            Assert.Equal("b1", latest.BuildTime.ToString());
            host.Put("/versions.json", "{\"BuildTime\":\"b2\",\"NetworkID\":\"1\"}");
            Assert.True(LauncherFunction.IsUpdateNodeInfo(out latest, true));
        }
    }
}
