/*
 * Launcher enums that choose how a process is run and whether popup notices come from dev or live.
 */
using Microsoft.VisualBasic;
using System.Diagnostics.Contracts;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Windows;

namespace midaRia
{
    public enum ProcessExcuteType
    {
        Default,
        GameExcute,
    }

    public enum PopupNoticeSource
    {
        Dev,
        Live
    }
}
