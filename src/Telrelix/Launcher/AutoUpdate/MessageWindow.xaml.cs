/*
 * Shows a small always-on-top status window with a text message. It is centred on an owner when
 * one is given and on the screen otherwise, and the window is returned so the caller can later
 * update or close it.
 */
using System.Windows;

namespace Telrelix.Launcher.AutoUpdate
{
    public partial class MessageWindow : Window
    {
        public MessageWindow(string message, Window owner = null)
        {
            InitializeComponent();
            messageText.Text = message;

            if (owner != null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // 작업 표시줄에 표시하지 않음 (중요한 설정 - Owner 창에 붙도록)
            ShowInTaskbar = false;

            // 항상 최상위에 표시
            Topmost = true;
        }

        public static MessageWindow? ShowMessage(string message, Window owner = null)
        {
            // Can be called from any thread. Off the UI thread, it creates and shows the window
            // synchronously through the application dispatcher and returns it.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                var window = new MessageWindow(message, owner);
                window.Show();
                return window;
            }
            else
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = new MessageWindow(message, owner);
                    window.Show();
                    return window;
                });
            }
        }
    }
}
