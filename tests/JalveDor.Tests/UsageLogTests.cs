/*
 * Usage events and the node log upload, sent to a stand-in web server that the settings point at.
 * Each test runs in a fresh temporary working directory, since the event log looks for test_db there.
 */
using System;
using System.IO;
using System.Text.Json;
using GalnoZo;
using Stubs;
using Xunit;

namespace JalveDor.Tests
{
    /// <summary>
    /// Each test gets its own StandInWebHost, and the base class's temp working directory holds
    /// both the settings file and any test_db folder.
    /// </summary>
    public class UsageLogTests : InTempDirectory
    {
        readonly StandInWebHost host = new StandInWebHost();

        // The URLs come from a settings file read by AppSettings.Load, as the app reads its own.
        public UsageLogTests()
        {
            // Only the two URLs are copied from the loaded file into AppSettings.Current; Dispose
            // sets them back to null so later tests send nothing to this host.
            File.WriteAllText(AppSettings.FileName, "{\"UsageEventUrl\":\"" + host.Url + "/log\",\"NodeLogUploadUrl\":\"" + host.Url + "/fileupload\"}");
            AppSettings loaded = AppSettings.Load(Path.GetFullPath(AppSettings.FileName));
            AppSettings.Current.UsageEventUrl = loaded.UsageEventUrl;
            AppSettings.Current.NodeLogUploadUrl = loaded.NodeLogUploadUrl;
        }

        public override void Dispose()
        {
            AppSettings.Current.UsageEventUrl = null;
            AppSettings.Current.NodeLogUploadUrl = null;
            host.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Waits up to 5000 ms for count posts, then parses the count-th one (1-based), which must
        /// be a JSON post to /log.
        /// </summary>
        JsonElement NextEvent(int count)
        {
            Assert.True(host.WaitForPosts(count, 5000));
            StandInWebHost.ReceivedPost post = host.Posts[count - 1];
            Assert.Equal("/log", post.Path);
            Assert.StartsWith("application/json", post.ContentType);
            return JsonDocument.Parse(post.Text).RootElement;
        }

        [Fact]
        public void UsageEventsCarryTypeAccountWriterAndRestart()
        {
            // No test_db yet: a first start, restart 0.
            new BrisatroRpcLog().Post_StartGameChain("host-account");
            JsonElement log = NextEvent(1);
            Assert.Equal("START_GAMECHAIN", log.GetProperty("logtype").GetString());
            Assert.Equal("host-account", log.GetProperty("account").GetString());
            Assert.Equal(0, log.GetProperty("writer").GetInt32());
            Assert.Equal(0, log.GetProperty("restart").GetInt32());
            Assert.True(log.GetProperty("timestamp").GetDouble() > 0);

            // With test_db in the working directory, the next event reports restart 1 instead of
            // 0.
            Directory.CreateDirectory("test_db");
            new BrisatroRpcLog().Post_CreateAccount();
            log = NextEvent(2);
            Assert.Equal("CREATE_ACCOUNT", log.GetProperty("logtype").GetString());
            // CREATE_ACCOUNT is sent with no account, so the property is present with a JSON null
            // value.
            Assert.Equal(JsonValueKind.Null, log.GetProperty("account").ValueKind);
            Assert.Equal(1, log.GetProperty("restart").GetInt32());
        }

        [Fact]
        public void NodeLogUploadSendsTheFileAsAFormAndSkipsAMissingFile()
        {
            File.WriteAllText("node.log", "line one\nline two");
            new PostNodeLog().Do("node.log");
            // The posts are read with no wait, so the test relies on Do having sent the upload
            // before it returns.
            StandInWebHost.ReceivedPost post = Assert.Single(host.Posts);
            Assert.Equal("/fileupload", post.Path);
            Assert.StartsWith("multipart/form-data", post.ContentType);
            Assert.Contains("name=type", post.Text);
            Assert.Contains("office", post.Text);
            Assert.Contains("name=filetoupload; filename=node.log", post.Text);
            Assert.Contains("line one\nline two", post.Text);

            new PostNodeLog().Do("missing.log");
            // A missing file sends nothing: the post count stays at one.
            Assert.Single(host.Posts);
        }
    }
}
