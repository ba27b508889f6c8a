/*
 * Asks the notice service for the current notice every checkPeriod minutes (the first time as soon
 * as Start is called) and shows a notice it has not seen before in a PopupNotice on the UI thread.
 * The id of the last notice seen is kept in LastNoticeId.txt under the user's roaming application
 * data folder for internalName, beside PopupNotice's own marker file, so that a notice is shown
 * once, also across runs once CheckSavedNoticeId has read the file back. A notice that the popup
 * holds back ("don't show today") is forgotten again, so a later check shows it.
 *
 * The service request:
 *   GET {baseUri}/notices/current?applicationKey={applicationKey}&userKey={userKey}&language={language}
 * answers 200 with the JSON object {"id": "<id>", "url": "<notice page url>"} (the id may also
 * be a number), or 204 (or 404) when there is no current notice. Any other answer, a reply
 * without an id or a url, a service that is down, or a reply that cannot be read counts as no
 * notice.
 *
 * Asking and deciding (CheckForNewNotice, ForgetNotice) name no WPF type; ShowNotice is the only
 * method that touches PopupNotice. The UI thread is the synchronization context the checker was
 * created on.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace WebView2Utilities
{
    public class NoticeChecker : IDisposable
    {
        /// <summary>
        /// The notice the service reported.
        /// </summary>
        public class Notice
        {
            public string Id { get; set; }
            public string Url { get; set; }
        }

        private readonly string _internalName;
        private readonly string _baseUri;
        private readonly string _applicationKey;
        private readonly string _userKey;
        private readonly string _language;
        private readonly int _checkPeriod;
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly SynchronizationContext _uiContext;
        private Timer _timer;
        private string _savedNoticeId;

        /// <param name="checkPeriod">minutes between two requests</param>
        public NoticeChecker(string internalName, string baseUri, string applicationKey, string userKey, string language, int checkPeriod)
        {
            _internalName = internalName;
            _baseUri = baseUri;
            _applicationKey = applicationKey;
            _userKey = userKey;
            _language = language;
            _checkPeriod = checkPeriod;
            _uiContext = SynchronizationContext.Current;
        }

        private string NoticeIdFilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _internalName, "LastNoticeId.txt"); }
        }

        /// <summary>
        /// 저장된 공지사항 ID를 읽어옵니다.
        /// </summary>
        public void CheckSavedNoticeId()
        {
            try
            {
                if (File.Exists(NoticeIdFilePath))
                    _savedNoticeId = File.ReadAllText(NoticeIdFilePath);
            }
            catch { }
        }

        /// <summary>
        /// 주기적인 공지사항 확인을 시작합니다.
        /// </summary>
        public void Start()
        {
            _timer = new Timer(OnTimer, null, TimeSpan.Zero, TimeSpan.FromMinutes(_checkPeriod));
        }

        private void OnTimer(object state)
        {
            Notice notice = CheckForNewNotice();
            if (notice != null && _uiContext != null)
            {
                _uiContext.Post(n => ShowNotice((Notice)n), notice);
            }
        }

        /// <summary>
        /// Asks the service for the current notice. Returns it when its id differs from the saved
        /// one, and saves its id; returns null when there is no notice, it was seen already, or
        /// the service could not be asked.
        /// </summary>
        public Notice CheckForNewNotice()
        {
            Notice notice;
            try
            {
                string uri = _baseUri.TrimEnd('/') + "/notices/current"
                    + "?applicationKey=" + Uri.EscapeDataString(_applicationKey)
                    + "&userKey=" + Uri.EscapeDataString(_userKey)
                    + "&language=" + Uri.EscapeDataString(_language);
                using (HttpResponseMessage response = _httpClient.Send(new HttpRequestMessage(HttpMethod.Get, uri)))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        return null;

                    using (Stream body = response.Content.ReadAsStream())
                    using (JsonDocument doc = JsonDocument.Parse(body))
                    {
                        JsonElement root = doc.RootElement;
                        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out JsonElement id)
                            || !root.TryGetProperty("url", out JsonElement url) || url.ValueKind != JsonValueKind.String)
                            return null;

                        notice = new Notice
                        {
                            Id = id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText(),
                            Url = url.GetString()
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("NoticeChecker error: " + ex.Message);
                return null;
            }

            if (notice.Id == _savedNoticeId)
                return null;

            _savedNoticeId = notice.Id;
            SaveNoticeId(notice.Id);
            return notice;
        }

        private void SaveNoticeId(string id)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(NoticeIdFilePath));
                File.WriteAllText(NoticeIdFilePath, id);
            }
            catch { }
        }

        /// <summary>
        /// Forgets a notice that was not shown, in the field and in LastNoticeId.txt, so that the
        /// next check returns it again.
        /// </summary>
        public void ForgetNotice(Notice notice)
        {
            if (notice.Id != _savedNoticeId)
                return;
            _savedNoticeId = null;
            try
            {
                File.Delete(NoticeIdFilePath);
            }
            catch { }
        }

        /// <summary>
        /// Shows the notice page; runs on the UI thread. A notice the popup held back is forgotten.
        /// </summary>
        private async void ShowNotice(Notice notice)
        {
            var popup = new PopupNotice(_internalName);
            if (!await popup.ShowAsync(new PopupNotice.PopupOptions { NoticeUrl = notice.Url }))
                ForgetNotice(notice);
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _httpClient.Dispose();
        }
    }
}
