/*
 * The application: starts MainWindow (StartupUri in App.xaml) and exposes the settings read from
 * the file beside the executable.
 */
using System.Windows;
using GalnoZo;

namespace midaRia
{
    public partial class App : Application
    {
        public static AppSettings Settings { get { return AppSettings.Current; } }
    }
}
