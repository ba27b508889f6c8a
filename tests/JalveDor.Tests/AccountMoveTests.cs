/*
 * Account move: export, import, accept and revert through BrisatroSubscribe, with a subscription
 * joined at the stand-in node. Each test runs in a fresh temp working directory; there the BRISATRO
 * folder is empty (no backslash in the process path), so the user data, the move folder and the
 * node's test_db all sit in that directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using GalnoZo;
using Stubs;
using Xunit;

namespace JalveDor.Tests
{
    public class AccountMoveTests : InTempDirectory
    {
        const string ExportJson = """{"GenerateHash":"g1","HostAccount":"H1","GuestAccounts":["G1","G2"]}""";
        int closed;

        static BrisatroSubscribe Joined()
        {
            using var node = new StandInNode();
            midaRia.NodeManager.RPC_URL = node.Url;
            node.AddAccount("SA_MOVE");
            new LocusRpc();
            var subscribe = new BrisatroSubscribe();
            subscribe.SetSAAccount("SA_MOVE");
            subscribe.RequestSubscribe();
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (subscribe.GetSubscribeState() != SubscribeState.JOIN_SUBSCRIBE_CHAANNEL && DateTime.Now < deadline)
            {
                LocusRpc.instance.process();
                Thread.Sleep(10);
            }
            Assert.Equal(SubscribeState.JOIN_SUBSCRIBE_CHAANNEL, subscribe.GetSubscribeState());
            return subscribe;
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static SortedDictionary<string, string> Snapshot(params string[] folders)
        {
            var files = new SortedDictionary<string, string>();
            foreach (string folder in folders)
                if (Directory.Exists(folder))
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        files[Path.GetRelativePath(".", file)] = File.ReadAllText(file);
            return files;
        }

        static string LoadJson(string file, int flags)
        {
            return new JsonObject { ["FilePath"] = file, ["LoadFlags"] = flags }.ToJsonString();
        }

        [Fact]
        public void ExportClearsTheDataAndImportBringsItBackUntilAccepted()
        {
            Write("UserData/a.txt", "user a");
            Write("UserData/sub/b.txt", "user b");
            Write("test_db/holdchain/h.dat", "hold");
            Write("test_db/ledger/l.dat", "ledger");
            Write("test_db/wrs/w.dat", "wrs");
            SortedDictionary<string, string> before = Snapshot("UserData", "test_db");
            BrisatroSubscribe subscribe = Joined();

            Assert.True(subscribe.SaveMoveMultiData(out string moveFile, ExportJson, () => closed++));
            Assert.Matches(@"^move/move_[-0-9]+\.lkm$", moveFile);
            Assert.True(File.Exists(moveFile));
            Assert.Equal(1, closed);
            Assert.Empty(Snapshot("UserData", "test_db"));

            Assert.Equal(BrisatroSubscribe.LoadError.None, subscribe.LoadMoveMultiFile(out string backup, LoadJson(moveFile, 3), () => closed++));
            Assert.Equal(2, closed);
            Assert.Equal(before, Snapshot("UserData", "test_db"));
            // Nothing but the move file and the backup is left beside the data.
            Assert.Equal(new[] { backup, moveFile }.OrderBy(k => k), Snapshot(".").Keys.Where(k => !before.ContainsKey(k)).OrderBy(k => k));

            subscribe.LoadSuccess(backup);
            Assert.False(File.Exists(backup));
            Assert.Equal(before, Snapshot("UserData", "test_db"));
        }

        [Fact]
        public void RevertBringsBackTheUserDataFromBeforeTheImport()
        {
            Write("UserData/a.txt", "exported");
            BrisatroSubscribe subscribe = Joined();
            Assert.True(subscribe.SaveMoveMultiData(out string moveFile, ExportJson, () => closed++));
            Write("UserData/a.txt", "mine");
            Write("UserData/c.txt", "mine too");
            SortedDictionary<string, string> before = Snapshot("UserData");

            Assert.Equal(BrisatroSubscribe.LoadError.None, subscribe.LoadMoveMultiFile(out string backup, LoadJson(moveFile, 1), () => closed++));
            Assert.Equal(new SortedDictionary<string, string> { ["UserData/a.txt"] = "exported" }, Snapshot("UserData"));

            subscribe.ReverMultiUserData(backup, () => closed++);
            Assert.Equal(3, closed);
            Assert.Equal(before, Snapshot("UserData"));
            Assert.False(File.Exists(backup));
        }

        [Fact]
        public void EarlyRefusalsLeaveEveryFileAsItWas()
        {
            Write("UserData/a.txt", "user a");
            Write("test_db/holdchain/h.dat", "hold");
            File.WriteAllText("plain.lkm", "not a move file");
            using (ZipArchive zip = ZipFile.Open("headless.lkm", ZipArchiveMode.Create))
                zip.CreateEntry("UserData/a.txt");
            SortedDictionary<string, string> before = Snapshot(".");

            var notJoined = new BrisatroSubscribe();
            Assert.False(notJoined.SaveMoveMultiData(out string none, ExportJson, () => closed++));
            Assert.Equal("", none);
            Assert.Equal(BrisatroSubscribe.LoadError.NotJoinSubscribeChannel, notJoined.LoadMoveMultiFile(out _, LoadJson("plain.lkm", 3), () => closed++));

            BrisatroSubscribe subscribe = Joined();
            foreach (string json in new[] { """{"GenerateHash":"g1","HostAccount":"H1"}""", """{"GenerateHash":"g1","HostAccount":1,"GuestAccounts":[]}""", """{"GenerateHash":"g1","HostAccount":"H1","GuestAccounts":["G1",2]}""" })
                Assert.False(subscribe.SaveMoveMultiData(out _, json, () => closed++));
            foreach (string json in new[] { """{"FilePath":"plain.lkm"}""", """{"FilePath":1,"LoadFlags":3}""", """{"FilePath":"plain.lkm","LoadFlags":"3"}""" })
                Assert.Equal(BrisatroSubscribe.LoadError.InvaliInputJson, subscribe.LoadMoveMultiFile(out _, json, () => closed++));
            foreach (string file in new[] { "plain.lkm", "headless.lkm" })
                Assert.Equal(BrisatroSubscribe.LoadError.InvalidLoadFile, subscribe.LoadMoveMultiFile(out _, LoadJson(file, 3), () => closed++));

            Assert.Equal(0, closed);
            Assert.Equal(before, Snapshot("."));
        }
    }
}
