/*
 * Notices: NoticeChecker against the stand-in notice service. The roaming AppData folder, where
 * the checker saves the last notice id, is pointed at a fresh temp folder for each test.
 */
using System;
using System.IO;
using System.Threading;
using Stubs;
using WebView2Utilities;
using Xunit;

namespace JalveDor.Tests
{
    /// <summary>
    /// Each instance gets its own XDG_CONFIG_HOME temp folder and a unique internal name, so the
    /// saved notice id file never carries over from one test to another; Dispose restores the
    /// variable and deletes the folder.
    /// </summary>
    public class NoticeTests : IDisposable
    {
        /// <summary>
        /// Stands in for the WPF UI thread: keeps what the checker posts to it without running it.
        /// </summary>
        class RecordingContext : SynchronizationContext
        {
            public int Posts;
            public object Posted;

            /// <summary>
            /// Records the state and counts the call but never runs d, so the test sees exactly
            /// what the checker handed to the UI thread and how many times.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                Posted = state;
                Interlocked.Increment(ref Posts);
            }
        }

        readonly string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string configHome = Path.Combine(Path.GetTempPath(), "notice-tests-" + Guid.NewGuid().ToString("N"));
        readonly string internalName = "noticeTest-" + Guid.NewGuid().ToString("N");
        readonly string idFile;

        public NoticeTests()
        {
            Directory.CreateDirectory(configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            // On .NET outside Windows, ApplicationData follows XDG_CONFIG_HOME; the StartsWith
            // check below fails the test at once if it does not, so no test writes to the real
            // roaming folder.
            idFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), internalName, "LastNoticeId.txt");
            Assert.StartsWith(configHome, idFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
            Directory.Delete(configHome, true);
        }

        [Fact]
        public void NewNoticeIsShownOnceAndRememberedByTheNextChecker()
        {
            using var service = new StandInNoticeService();
            string language = LanguageUtil.GetCurrentLanguage(false);
            service.SetNotice("app", language, "n1", service.Url + "/page/1");

            var ui = new RecordingContext();
            SynchronizationContext old = SynchronizationContext.Current;
            // The recording context is current only while the checker is built and is restored in
            // finally, so posts can reach ui only if the checker takes the context at
            // construction.
            SynchronizationContext.SetSynchronizationContext(ui);
            NoticeChecker checker;
            try
            {
                checker = new NoticeChecker(internalName, service.Url, "app", "user", language, 20);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(old);
            }
            checker.CheckSavedNoticeId();
            checker.Start();
            // Start works in the background, so the test polls every 20 ms for up to 5 s until the
            // first post arrives.
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (ui.Posts == 0 && DateTime.UtcNow < deadline)
                Thread.Sleep(20);
            var shown = Assert.IsType<NoticeChecker.Notice>(ui.Posted);
            Assert.Equal(("n1", service.Url + "/page/1"), (shown.Id, shown.Url));
            // Once n1 has been shown it counts as seen, so an immediate check finds nothing new.
            Assert.Null(checker.CheckForNewNotice());
            checker.Dispose();
            // Still exactly one post after Dispose, so the same notice was not posted a second
            // time.
            Assert.Equal(1, ui.Posts);
            Assert.Equal("n1", File.ReadAllText(idFile));

            // A new checker with the same internal name reads the same id file, so n1 already
            // counts as seen.
            using var next = new NoticeChecker(internalName, service.Url, "app", "user", language, 20);
            next.CheckSavedNoticeId();
            Assert.Null(next.CheckForNewNotice());
            service.SetNotice("app", language, "n2", service.Url + "/page/2");
            // Returning n2 also saves its id, as the file contents show.
            NoticeChecker.Notice second = next.CheckForNewNotice();
            Assert.Equal("n2", File.ReadAllText(idFile));

            // A notice the popup held back is not kept as seen: the next check returns it again.
            next.ForgetNotice(second);
            Assert.False(File.Exists(idFile));
            Assert.Equal("n2", next.CheckForNewNotice()?.Id);
        }

        [Fact]
        public void NoticeWithoutUrlOrDownServiceIsNoNotice()
        {
            // Not in a using block, so it can be disposed halfway through to stand for a service
            // that is down.
            var service = new StandInNoticeService();
            service.SetNotice("app", "en", "k1", null);
            using (var checker = new NoticeChecker(internalName, service.Url, "app", "user", "en", 20))
            {
                Assert.Null(checker.CheckForNewNotice());
            }
            service.Dispose();
            // The service is now disposed; the check returns null rather than a notice.
            using (var checker = new NoticeChecker(internalName, service.Url, "app", "user", "ko", 20))
            {
                Assert.Null(checker.CheckForNewNotice());
            }
            // Neither a notice without a URL nor a failed request saves an id.
            Assert.False(File.Exists(idFile));
        }
    }
}
