/*
 * Shows a notice page in a borderless, fixed-size WPF window that hosts a WebView2 control, and
 * reports whether the window was shown. ShowAsync first reads a per-day marker file under the
 * user's roaming application data folder and returns early if it holds today's date. Otherwise it
 * builds the window, border and grid, and wires close, owner-move and owner-close handlers. It
 * then creates a WebView2 environment in the same folder, shows a spinner page, and navigates to
 * the notice URL (with a lang query parameter) or to the supplied HTML. Pages talk back through
 * string web messages ("close", "closeToday", "openLink:" plus a URL), all handled in one
 * WebMessageReceived handler. A script injected after navigations turns link clicks into
 * "openLink:" messages.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WebView2Utilities
{
    /// <summary>
    /// Holds the state of one popup at a time: each ShowAsync call overwrites the window and
    /// browser fields. Create an instance, optionally subscribe to PopupClosed, then call ShowAsync
    /// or Show. Close acts on whichever window was created last and does nothing before the first
    /// show.
    /// </summary>
    public class PopupNotice
    {
        /// <summary>
        /// 팝업 옵션을 정의하는 클래스
        /// </summary>
        public class PopupOptions
        {
            /// <summary>
            /// 팝업창에 제목 표시줄을 표시할지 여부를 결정합니다.
            /// </summary>
            public bool ShowCloseButtonInHeader { get; set; } = false;

            /// <summary>
            /// 팝업창의 소유자 창
            /// </summary>
            public Window Owner { get; set; } = null;

            /// <summary>
            /// Corner radius of the inner Border; it defaults to 0, so corners are square unless
            /// set. The window's own RoyalBlue background shows in the 5-unit margin around this
            /// border.
            /// </summary>
            public int BorderRadius { get; set; }
            /// <summary>
            /// Copied as is to the popup window's ShowInTaskbar when ShowAsync builds the window.
            /// </summary>
            public bool ShowInTaskbar { get; set; } = false;


            // ===========================================================
            // 창 설정
            // ===========================================================

            /// <summary>
            /// 팝업창의 제목을 설정합니다.
            /// </summary>
            public string Title { get; set; } = "Notice";

            /// <summary>
            /// 팝업창의 너비를 설정합니다. 기본값은 500입니다.
            /// </summary>
            public double Width { get; set; } = 500;

            /// <summary>
            /// 팝업창의 높이를 설정합니다. 기본값은 400입니다.
            /// </summary>
            public double Height { get; set; } = 400;

            /// <summary>
            /// 팝업창의 시작 위치를 설정합니다. 기본값은 부모 창 중앙위치입니다.
            /// </summary>
            public WindowStartupLocation StartupLocation { get; set; } = WindowStartupLocation.CenterOwner;

            /// <summary>
            /// 팝업창의 그림자 효과를 활성화할지 여부를 결정합니다.
            /// </summary>
            public bool EnableShadow { get; set; } = true;

            /// <summary>
            /// 팝업창의 배경색을 설정합니다.
            /// </summary>
            public Brush Background { get; set; } = Brushes.MintCream;
              
            // ===========================================================
            // 기능 설정
            // =========================================================

            /// <summary>
            /// "오늘 하루 보지 않기" 기능을 활성화할지 여부를 결정합니다.
            /// </summary>
            public bool EnableDoNotShowToday { get; set; } = true;

            /// <summary>
            /// 외부 링크 클릭 시 브라우저를 통해 열기 기능을 활성화할지 여부를 결정합니다.
            /// </summary>
            public bool EnableOpenExternalLinks { get; set; } = true;

            // ===========================================================
            //표시될 문구
            // ===========================================================
            /// <summary>
            /// 다운로드 버튼 클릭 시 열릴 URL입니다.
            /// </summary>
            public string DownloadUrl { get; set; } = "https://notice-portal.example/en";

            /// <summary>
            /// 문의사항을 위한 이메일 주소입니다.
            /// </summary>
            public string ContactEmail { get; set; } = "support@notice-portal.example";

            /// <summary>
            /// 팝업창의 로딩 메시지를 설정합니다.
            /// </summary>
            public string LoadingMessage { get; set; } = "Loading notice messages...";

            /// <summary>
            /// 도움말 표시 창에 표시할 오류 메시지입니다.
            /// </summary>
            public string ErrorMessage { get; set; } = "Cannot display the notice message.";


            /// <summary>
            /// 인터넷 URL 화면
            /// </summary>
            public string? NoticeUrl { get; set; } = null;


            /// <summary>
            /// 화면에 표시할 HTML 문자열
            /// NoticeUrl 속성이 null 또는 비어있을 경우에만 사용됩니다.
            /// </summary>
            public string? HtmlContent { get; set; } = null;
        }

        /// <summary>
        /// Replaced by every ShowAsync call. Close, the centring helpers, the owner-close handler
        /// and the web message handler all read this field when they run, so they act on the most
        /// recent window.
        /// </summary>
        private Window _popupWindow;
        private WebView2 _webView;
        /// <summary>
        /// Roaming AppData combined with the app name. It is the WebView2 user data folder, and the
        /// same path is rebuilt from _appName to hold the marker file.
        /// </summary>
        private string _userDataFolder;
        private string _appName;
        private TextBlock _loadingText;
        /// <summary>
        /// While false, a WebView2 setup failure closes the popup and makes ShowAsync return false
        /// instead of building the in-window error panel.
        /// </summary>
        private bool _showExceptionUI = false; // 예외 처리 시 표시할 UI 여부를 결정하는 플래그

        // 팝업 창이 닫칠 때 발생하는 이벤트
        private event EventHandler? _popupClosed;

        // public 으로 이벤트 추가
        public event EventHandler? PopupClosed
        {
            // Forwards subscriptions to the private field, which the window's Closed handler
            // raises once for each popup that closes.
            add { _popupClosed += value; }
            remove { _popupClosed -= value; }
        }

        /// <summary>
        /// 팝업창의 생성자
        /// </summary>
        public PopupNotice(string appName = "midaRia")
        {
            // _appName keeps the raw argument for the marker-file paths. When appName is null, the
            // WebView2 folder becomes the roaming AppData folder itself, because combining a path
            // with an empty string returns the first path.
            _appName = appName;
            // 공지사항에 WebView2가 개인정보 저장에 필요한 폴더 경로 설정
            _userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _appName ?? "");
        }
        /// <summary>
        /// Win32 message hook added in the Loaded handler only when the header close button is
        /// shown. Marking the system close command as handled means the title-bar close button,
        /// Alt+F4 and the system menu's Close leave the window open. Window.Close(), the page's
        /// "close" messages and the owner closing still work, because they do not go through
        /// WM_SYSCOMMAND.
        /// </summary>
        private IntPtr WndProc(
            IntPtr hwnd,
            int msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            const int WM_SYSCOMMAND = 0x0112;
            const int SC_CLOSE = 0xF060;

            // The low four bits of wParam are used by the system, so they are masked off before
            // the comparison; for example, 0xF062 & 0xFFF0 gives 0xF060.
            if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CLOSE)
            {
                // 창의 닫기 명령 즉시 차단
                handled = true;
            }

            // Other messages pass on unchanged, because handled stays false for them.
            return IntPtr.Zero;
        }
        /// <summary>
        /// 팝업 창을 생성하고 비동기적으로 표시합니다.
        /// </summary>
        /// <param name="options">팝업 창 옵션</param>
        public async Task<bool> ShowAsync(PopupOptions? options = null)
        {
            // Exceptions from window creation, hooking or Show end in an error message box and a
            // false result. A WebView2 failure is handled by the inner catch instead.
            try
            {
                // A null argument means all defaults. With neither NoticeUrl nor HtmlContent set,
                // this reaches the "No HTML content" exception below, so callers must supply one
                // of them.
                if (options == null)
                    options = new PopupOptions();

                // 오늘 하루 보지 않기 확인
                if (options.EnableDoNotShowToday && !ShouldShowPopupToday())
                {
                    // Returns before any window is created. When EnableDoNotShowToday is off, the
                    // marker file is not read at all.
                    return false;
                }

                // 현재 언어 코드 가져오기
                string currentLanguage = GetCurrentLanguageCode();

                // 오너 창이 null이고 Application.Current.MainWindow가 있는 경우
                if (options.Owner == null && Application.Current != null && Application.Current.MainWindow != null)
                {
                    // This writes into the caller's options object, so a reused options instance
                    // keeps this owner on later calls.
                    options.Owner = Application.Current.MainWindow;
                }

                // 팝업 창 생성
                _popupWindow = new Window
                {
                    Title = options.Title,
                    Width = options.Width,
                    Height = options.Height,
                    Owner = options.Owner,
                    WindowStartupLocation = options.StartupLocation,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = options.ShowCloseButtonInHeader ? WindowStyle.SingleBorderWindow : WindowStyle.None,
                    Background = Brushes.RoyalBlue,
                    ShowInTaskbar = options.ShowInTaskbar
                };
                // The hook is attached on Loaded because the window's HwndSource only exists once
                // the window has a native handle.
                if (options.ShowCloseButtonInHeader)
                {
                    // 시스템 닫기 명령 차단
                    _popupWindow.Loaded += (s, e) =>
                    {
                        var hwndSource = PresentationSource.FromVisual(_popupWindow) as HwndSource;
                        if (hwndSource != null)
                        {
                            hwndSource.AddHook(WndProc);
                        }
                    };
                }

                // 팝업 창 테두리 및 그림자 설정
                var border = new Border
                {
                    Background = options.Background,
                    CornerRadius = new CornerRadius(options.BorderRadius),
                    Margin = new Thickness(5)
                };

                if (options.EnableShadow)
                {
                    // A ShadowDepth of 0 spreads the blur evenly on all sides, inside the 5-unit
                    // margin the border leaves.
                    border.Effect = new DropShadowEffect
                    {
                        Color = Colors.Gray,
                        BlurRadius = 15,
                        ShadowDepth = 0,
                        Opacity = 0.5
                    };
                }

                // 로딩 텍스트 생성
                _loadingText = new TextBlock
                {
                    Text = options.LoadingMessage,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    FontSize = 16
                };

                // 메인 그리드 생성
                var mainGrid = new Grid();
                // The WebView2 is the grid's only child; the error path clears the grid and
                // replaces it with the message-and-button layout.
                _webView = new WebView2();
                mainGrid.Children.Add(_webView);

                border.Child = mainGrid;
                _popupWindow.Content = border;

                // Runs after the window closes: it tries to remove the hook and then raises
                // PopupClosed. The empty catch swallows exceptions from subscribers, so closing is
                // not interrupted by them.
                _popupWindow.Closed += (s, e) =>
                {
                    try
                    {
                        var hwndSource = PresentationSource.FromVisual(_popupWindow) as HwndSource;
                        if (hwndSource != null)
                        {
                            hwndSource.RemoveHook(WndProc);
                        }
                        _popupClosed?.Invoke(this, EventArgs.Empty);
                    }
                    catch { }
                };
                // The handler reads _popupWindow when the owner closes, so it closes the most
                // recently shown popup. The popup does not keep the owner open, and its own closing
                // removes the handler, so the owner does not keep this instance alive.
                if (options.Owner != null)
                {
                    // 오너 창이 닫힐 때 팝업도 닫기
                    Window owner = options.Owner;
                    EventHandler closeWithOwner = (s, e) =>
                    {
                        _popupWindow.Close();
                    };
                    owner.Closed += closeWithOwner;
                    _popupWindow.Closed += (s, e) => owner.Closed -= closeWithOwner;
                }

                // 팝업 창 표시
                _popupWindow.Show();

                // 팝업이 Owner 중앙에 표시되지 않은 경우에만 Screen 중앙으로 보정
                if (options.StartupLocation != WindowStartupLocation.CenterOwner || options.Owner == null)
                {
                    // Runs for any start location other than CenterOwner, or when there is no
                    // owner. For example, a 500 by 400 popup on a 1920 by 1040 work area starting
                    // at 0,0 lands at left 710, top 320.
                    CenterPopupToScreen();
                }

                // 오너가 있을 때 오너 이동 이벤트 처리
                if (options.Owner != null)
                {
                    // Keeps the popup centred on the owner while the owner moves. The matching
                    // Closed handler unsubscribes, so a closed popup is no longer repositioned.
                    try
                    {
                        // 위치 변경 이벤트 핸들러 연결
                        options.Owner.LocationChanged += SafeOwner_LocationChanged;

                        // 창이 닫힐 때 이벤트 핸들러 제거
                        _popupWindow.Closed += (s, e) =>
                        {
                            try
                            {
                                if (options.Owner != null)
                                {
                                    options.Owner!.LocationChanged -= SafeOwner_LocationChanged;
                                }
                            }
                            catch { }
                        };
                    }
                    catch { }
                }

                // WebView2 초기화 및 URL 로드
                try
                {
                    // 사용자 데이터 폴더 생성
                    var environment = await CoreWebView2Environment.CreateAsync(null, _userDataFolder);
                    // The environment uses the installed WebView2 runtime and the per-app user
                    // data folder, so cookies and cache persist there between runs. CoreWebView2
                    // is null until EnsureCoreWebView2Async completes, so every use of it must
                    // come after this await.
                    await _webView.EnsureCoreWebView2Async(environment);

                    // The spinner page is shown at once while the real content is still loading.
                    // The loading message is inserted into its markup as given.
                    var loadingHtml = GetLoadingAnimationHtml(options.LoadingMessage);
                    _webView.CoreWebView2.NavigateToString(loadingHtml);

                    // 팝업 메시지톤 핸들러 설정
                    _webView.CoreWebView2.WebMessageReceived += (sender, e) =>
                    {
                        string message = e.TryGetWebMessageAsString();
                        // Messages are matched exactly and case-sensitively. When
                        // EnableDoNotShowToday is off, "closeToday" matches nothing and the popup
                        // stays open. "closeToday" writes the marker before closing, so the next
                        // ShowAsync on the same day returns false.
                        if (message == "close")
                        {
                            _popupWindow.Close();
                            return;
                        }
                        else if (message == "closeToday" && options.EnableDoNotShowToday)
                        {
                            SaveDoNotShowTodaySetting();
                            _popupWindow.Close();
                            return;
                        }
                        else if (message.StartsWith("openLink:") && options.EnableOpenExternalLinks)
                        {
                            // Takes the text after the nine-character "openLink:" prefix.
                            // OpenUrlInDefaultBrowser then validates it and filters it by scheme.
                            string url = message.Substring("openLink:".Length);
                            OpenUrlInDefaultBrowser(url);
                        }
                    };

                    string htmlContent = "";

                    // URL 또는 HTML 컨텐츠 결정
                    if (!string.IsNullOrEmpty(options.NoticeUrl))
                    {
                        string urlWithParams = options.NoticeUrl;
                        // The current UI culture is appended as the lang parameter: "&lang=" when
                        // the URL already contains '?', otherwise "?lang=". For example, a URL
                        // ending in "/notice" becomes "/notice?lang=en-US", and "/notice?id=3"
                        // becomes "/notice?id=3&lang=en-US".
                        if (urlWithParams.Contains("?"))
                        {
                            // 이미 쿼리 파라미터가 있으면 & 추가
                            urlWithParams += "&lang=" + currentLanguage;
                        }
                        else
                        {
                            // 쿼리 파라미터가 없으면 ? 추가
                            urlWithParams += "?lang=" + currentLanguage;
                        }
                        // Setting Source starts a navigation that replaces the spinner page. new
                        // Uri throws for a relative or malformed URL, and the catch below handles
                        // that exception.
                        _webView.Source = new Uri(urlWithParams);
                    }
                    else if (options.HtmlContent == null)
                    {
                        // Thrown inside the WebView2 try, so missing content takes the
                        // close-or-error-panel path rather than the outer message box. An empty
                        // HtmlContent is not null and is navigated to as is.
                        throw new Exception("No HTML content or URL provided.");
                    }
                    else
                    {
                        htmlContent = options.HtmlContent;
                        _webView.CoreWebView2.NavigateToString(htmlContent);
                    }

                    // 외부 링크 처리 스크립트 삽입
                    _webView.NavigationCompleted += (sender, args) =>
                    {
                        // Runs after each navigation that completes once it is attached. The
                        // window._linkHandlerAdded flag keeps one listener per loaded document.
                        // The listener works in the capture phase: it finds the nearest enclosing
                        // anchor, cancels the navigation and stops propagation, so the page's own
                        // link handlers do not run and each click posts exactly one "openLink:"
                        // message. With EnableOpenExternalLinks off, such clicks are cancelled and
                        // the message is ignored, so links do nothing.
                        _webView.CoreWebView2.ExecuteScriptAsync(@"
                            // 이미 이벤트 리스너가 추가되었는지 확인하는 플래그
                            if (!window._linkHandlerAdded) {
                                // 문서 전체에 클릭 이벤트 리스너 하나만 추가
                                document.addEventListener('click', function(e) {
                                    // 클릭된 요소 또는 그 부모 중 a 태그 찾기
                                    let link = e.target.closest('a');
                                    if (link && link.href) {
                                        e.preventDefault();
                                        e.stopPropagation();
                                        window.chrome.webview.postMessage('openLink:' + link.href);
                                        return false;
                                    }
                                }, true); // 캡처 단계에서 이벤트 처리
        
                                // 플래그 설정
                                window._linkHandlerAdded = true;
                            }
                        ");
                    };


                }
                catch (Exception errWebView)
                {
                    // 실제 에러 메시지를 표시
                    if (_showExceptionUI)
                    {
                        _loadingText.Text = options.ErrorMessage;

                        // 예외 메시지 표시
                        var errorMessage = new TextBlock
                        {
                            Text = $"{options.ErrorMessage}" + "\n" + errWebView.Message,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            FontSize = 16,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            Margin = new Thickness(20)
                        };

                        // 닫기 버튼 추가
                        var errGrid = new Grid();
                        errGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        errGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        errGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) });

                        Grid.SetRow(errorMessage, 0);
                        errGrid.Children.Add(errorMessage);

                        var closeButton = new Button
                        {
                            Content = "Close",
                            Width = 100,
                            Height = 30,
                            Margin = new Thickness(0, 20, 0, 0),
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = System.Windows.VerticalAlignment.Bottom
                        };

                        closeButton.Click += (s, e) =>
                        {
                            _popupWindow.Close();
                        };

                        Grid.SetRow(closeButton, 1);
                        errGrid.Children.Add(closeButton);

                        mainGrid.Children.Clear();
                        mainGrid.Children.Add(errGrid);
                    }
                    else
                    {
                        // 예외 처리 UI를 표시하지 않으면 콘솔에 로그만 출력하고 팝업 창을 닫음
                        Console.WriteLine("PopupNotice error: " + errWebView.Message);
                        // Closing raises Closed, so PopupClosed subscribers are notified even
                        // though ShowAsync returns false.
                        _popupWindow?.Close();
                        return false;
                    }
                }

                // True is returned as soon as navigation starts. The page may still be loading, or
                // may fail later, without changing this result.
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error while opening a popup message: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// 팝업 창을 동기적으로 표시합니다.
        /// </summary>
        /// <param name="options">팝업 옵션</param>
        public bool Show(PopupOptions? options = null)
        {
            // Returns the same result as ShowAsync. It waits in a nested dispatcher loop, so the
            // awaits inside ShowAsync can resume on this (UI) thread.
            Task<bool> show = ShowAsync(options);
            DispatcherFrame frame = new DispatcherFrame();
            show.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
            return show.GetAwaiter().GetResult();
        }

        /// <summary>
        /// 팝업 창을 닫습니다.
        /// </summary>
        public void Close()
        {
            // Does nothing before the first ShowAsync. Errors from closing are written to the
            // console rather than thrown.
            if (_popupWindow != null)
            {
                try
                {
                    _popupWindow.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error closing popup: {ex.Message}");
                }
            }
        }

        #region 지원 메서드

        /// <summary>
        /// URL을 기본 브라우저에서 여는 메서드
        /// </summary>
        private void OpenUrlInDefaultBrowser(string url)
        {
            // Only absolute http, https and mailto URIs, with schemes compared case-insensitively,
            // are opened through the shell so the user's default handler is used. Any other scheme
            // or a non-absolute string is dropped silently. A failure while launching shows a
            // message box.
            try
            {
                // URL이 유효한지 검증
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    // 보안 URL 확인 (선택 사항)
                    if (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ||
                        uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ||
                        uri.Scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Cannot open the link: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 안전하게 오너 창의 위치 변경 이벤트 처리
        /// </summary>
        private void SafeOwner_LocationChanged(object? sender, EventArgs e)
        {
            try
            {
                // Called on every owner LocationChanged event, so dragging the owner moves the
                // popup along with it.
                CenterPopupToOwner();
            }
            catch
            {
                // 위치 조정 실패해도 앱은 계속 실행
            }
        }

        /// <summary>
        /// 팝업 창을 화면 중앙에 배치
        /// </summary>
        private void CenterPopupToScreen()
        {
            if (_popupWindow == null)
                return;

            try
            {
                // SystemParameters.WorkArea is the primary display's area excluding the taskbar,
                // in device-independent units. Adding its Left and Top offsets keeps the result
                // correct when the taskbar sits on the left or top.
                double screenWidth = SystemParameters.WorkArea.Width;
                double screenHeight = SystemParameters.WorkArea.Height;

                double left = (screenWidth - _popupWindow.Width) / 2 + SystemParameters.WorkArea.Left;
                double top = (screenHeight - _popupWindow.Height) / 2 + SystemParameters.WorkArea.Top;

                _popupWindow.Left = left;
                _popupWindow.Top = top;
            }
            catch
            {
                // 위치 조정 실패해도 앱은 계속 실행
            }
        }

        /// <summary>
        /// 팝업 창을 오너 창에 중앙 배치
        /// </summary>
        private void CenterPopupToOwner()
        {
            if (_popupWindow == null || _popupWindow.Owner == null)
                return;

            try
            {
                var owner = _popupWindow.Owner;
                // Uses the owner's Width and Height properties. For example, an owner at 100,100
                // sized 1200 by 800 with a 500 by 400 popup puts the popup at left 450, top 300.
                double left = owner.Left + (owner.Width - _popupWindow.Width) / 2;
                double top = owner.Top + (owner.Height - _popupWindow.Height) / 2;

                _popupWindow.Left = left;
                _popupWindow.Top = top;
            }
            catch
            {
                // 위치 조정 실패해도 앱은 계속 실행
            }
        }

        /// <summary>
        /// 현재 시스템 언어 코드를 가져옵니다.
        /// </summary>
        private static string GetCurrentLanguageCode()
        {
            try
            {
                // The name is a culture tag such as "en-US"; it is sent as the lang query
                // parameter. The fallback is returned only if reading the culture throws.
                return CultureInfo.CurrentUICulture.Name;
            }
            catch
            {
                return "ko-KR"; // 기본값으로 한국어
            }
        }

        /// <summary>
        /// "오늘 하루 보지 않기" 설정을 저장합니다.
        /// </summary>
        private void SaveDoNotShowTodaySetting()
        {
            try
            {
                // Today's local date in the same yyyy-MM-dd form that ShouldShowPopupToday
                // compares against, so the suppression ends when the local date changes.
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _appName);

                // Makes sure the folder exists before writing. Any failure is swallowed, so the
                // popup simply appears again on the next call.
                if (!Directory.Exists(appDataDir))
                    Directory.CreateDirectory(appDataDir);

                string filePath = Path.Combine(appDataDir, "LastPopupCloseDate.txt");
                File.WriteAllText(filePath, today);
            }
            catch { }
        }

        /// <summary>
        /// 팝업을 표시해야 하는지 확인합니다.
        /// </summary>
        private bool ShouldShowPopupToday()
        {
            try
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _appName);
                string filePath = Path.Combine(appDataDir, "LastPopupCloseDate.txt");
                // A missing file, an unreadable file or any content other than exactly today's
                // string (including trailing whitespace or an older date) lets the popup show.
                if (File.Exists(filePath))
                {
                    string lastCloseDate = File.ReadAllText(filePath);
                    if (today != lastCloseDate)
                        return true;

                    return false;
                }

                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// 로딩 애니메이션 HTML 생성
        /// </summary>
        private string GetLoadingAnimationHtml(string loadingMessage)
        {
            // Doubled braces are literal CSS and script braces in the interpolated string; the
            // only inserted value is the loading message. The closePopup function would post the
            // same "close" message the host handles.
            return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>Loading</title>
    <style>
        body {{
            font-family: 'Segoe UI', 'Malgun Gothic', sans-serif;
            margin: 0;
            padding: 0;
            display: flex;
            justify-content: center;
            align-items: center;
            min-height: 100vh;
            background-color: transparent;
            position: relative;
        }}
        .loading-container {{
            text-align: center;
        }}
        .spinner {{
            width: 50px;
            height: 50px;
            margin: 0 auto 20px;
            border: 5px solid rgba(0, 0, 0, 0.1);
            border-radius: 50%;
            border-top-color: #3498db;
            animation: spinner 1s ease-in-out infinite;
        }}
        @keyframes spinner {{
            to {{ transform: rotate(360deg); }}
        }}
        .loading-text {{
            color: #333;
            font-size: 16px;
        }}
        .close-button {{
            position: absolute;
            top: 10px;
            right: 10px;
            width: 30px;
            height: 30px;
            background-color: #f1f1f1;
            border-radius: 50%;
            display: flex;
            justify-content: center;
            align-items: center;
            cursor: pointer;
            font-size: 18px;
            font-weight: bold;
            color: #555;
            border: none;
            box-shadow: 0 1px 3px rgba(0,0,0,0.2);
            transition: all 0.2s ease;
        }}
        .close-button:hover {{
            background-color: #e0e0e0;
            transform: scale(1.05);
        }}
    </style>
</head>
<body>
    <!-- <button class='close-button' onclick='closePopup()'>×</button> -->
    <div class='loading-container'>
        <div class='spinner'></div>
        <div class='loading-text'>{loadingMessage}</div>
    </div>
    <script>
        function closePopup() {{
            window.chrome.webview.postMessage('close');
        }}
    </script>
</body>
</html>";
        }

        /// <summary>
        /// 기본 HTML 템플릿 생성
        /// </summary>
        private string GetDefaultHtmlTemplate(string languageCode, bool enableDoNotShowToday,
                                                   string downloadUrl, string contactEmail)
        {
            // Any language code starting with "ko", such as "ko-KR" or "ko", selects the Korean
            // strings; every other code gets English.
            bool isKorean = languageCode.StartsWith("ko");

            // The buttons post "close" and "closeToday", and the links post "openLink:" messages,
            // matching the strings the WebMessageReceived handler expects. The don't-show-today
            // button is rendered only when enableDoNotShowToday is true. The download URL, contact
            // email and language code are inserted as given.
            return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <meta http-equiv='X-UA-Compatible' content='IE=edge'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>{(isKorean ? "공지사항" : "Notice")}</title>
    <style>
        html, body {{
            height: 100%;
            margin: 0;
            padding: 0;
            overflow: auto; /* 스크롤 허용 */
        }}
        body {{
            font-family: 'Malgun Gothic', 'Segoe UI', sans-serif;
            padding: 20px;
            background-color: white;
            border-radius: 8px;
            box-sizing: border-box;
            display: flex;
            flex-direction: column;
            min-height: 100%;
        }}
        .notice-container {{
            padding: 10px;
            flex: 1 0 auto; /* 내용을 늘리고 버튼 영역 고정 */
            display: flex;
            flex-direction: column;
        }}
        h1 {{
            color: #333;
            font-size: 24px;
            margin-top: 0;
            border-bottom: 1px solid #eee;
            padding-bottom: 10px;
        }}
        .notice-content {{
            margin: 20px 0;
            flex: 1 0 auto; /* 내용 영역 확장 */
        }}
        .download-link {{
            display: inline-block;
            background-color: #007bff;
            color: white !important;
            padding: 10px 20px;
            text-decoration: none;
            border-radius: 4px;
            margin: 10px 0;
            font-weight: bold;
        }}
        .download-link:hover {{
            background-color: #0056b3;
        }}
        .button-container {{
            text-align: center;
            margin-top: 20px;
            padding: 10px 0;
            background-color: #f9f9f9;
            border-top: 1px solid #eee;
            flex-shrink: 0; /* 버튼 영역 크기 고정 */
            position: sticky;
            bottom: 0;
            width: 100%;
        }}
        .btn-close {{
            background-color: #4CAF50;
            border: none;
            color: white;
            padding: 10px 20px;
            text-align: center;
            text-decoration: none;
            display: inline-block;
            font-size: 16px;
            margin: 4px 2px;
            cursor: pointer;
            border-radius: 4px;
        }}
        .btn-today {{
            background-color: #f1f1f1;
            border: none;
            color: #333;
            padding: 10px 20px;
            text-align: center;
            text-decoration: none;
            display: inline-block;
            font-size: 16px;
            margin: 4px 2px;
            cursor: pointer;
            border-radius: 4px;
        }}
    </style>
</head>
<body>
    <div class='notice-container'>
        <h1>{(isKorean ? "중요 공지사항" : "Important Notice")}</h1>
        <div class='notice-content'>
            <p>{(isKorean ? "안녕하세요, 사용자 여러분!" : "Hello, users!")}</p>
            <p>{(isKorean ? "새 버전이 출시되었습니다. 더 나은 경험을 위해 업데이트하시기 바랍니다." : "A new version has been released. Please update for a better experience.")}</p>
            <p>{(isKorean ? "주요 변경사항:" : "Key changes:")}</p>
            <ul>
                <li>{(isKorean ? "새로운 사용자 인터페이스" : "New user interface")}</li>
                <li>{(isKorean ? "성능 개선" : "Performance improvement")}</li>
                <li>{(isKorean ? "버그 수정" : "Bug fixes")}</li>
            </ul>
            
            <!-- 다운로드 링크 - JavaScript 이벤트 핸들러 사용 -->
            <a href='{downloadUrl}' class='download-link' onclick='openExternalLink(this.href); return false;'>
                {(isKorean ? "최신 버전 다운로드" : "Download Latest Version")}
            </a>
            
            <p>{(isKorean ? "문의사항은" : "For inquiries, please contact us via")} <a href='mailto:{contactEmail}' onclick='openExternalLink(this.href); return false;'>{(isKorean ? "이메일" : "email")}</a>{(isKorean ? "로 연락주세요." : ".")}</p>
        </div>
    </div>
    <div class='button-container'>
        {(enableDoNotShowToday ? "<button class='btn-today' onclick='closeToday()'>" + (isKorean ? "오늘 하루 보지 않기" : "Don't show today") + "</button>" : "")}
        <button class='btn-close' onclick='closePopup()'>{(isKorean ? "닫기" : "Close")}</button>
    </div>

    <script>
        function closePopup() {{
            window.chrome.webview.postMessage('close');
        }}
        
        function closeToday() {{
            window.chrome.webview.postMessage('closeToday');
        }}
        
        function openExternalLink(url) {{
            window.chrome.webview.postMessage('openLink:' + url);
        }}
        
        // 페이지가 로드되었을 때 모든 링크를 외부 브라우저로 열리도록 수정
        document.addEventListener('DOMContentLoaded', () => {{
            const language = '{languageCode}';
            console.log('Current language:', language);
            
            // 모든 링크가 새 창에서 열리도록 설정
            document.querySelectorAll('a').forEach(link => {{
                link.setAttribute('target', '_blank');
                
                // 기본 이벤트 제거하고 커스텀 이벤트 추가
                link.addEventListener('click', (e) => {{
                    e.preventDefault();
                    window.chrome.webview.postMessage('openLink:' + link.href);
                    return false;
                }});
            }});
            
            // 버튼 컨테이너가 항상 보이도록 스크롤 조정
            const buttonContainer = document.querySelector('.button-container');
            if (buttonContainer) {{
                const containerRect = buttonContainer.getBoundingClientRect();
                if (containerRect.bottom > window.innerHeight) {{
                    buttonContainer.scrollIntoView(false);
                }}
            }}
        }});
    </script>
</body>
</html>";
        }
        #endregion
    }
}
