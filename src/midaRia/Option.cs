/*
 * Launcher option constants; DEV_SERVER_PORT is a fixed port number used at compile time.
 */
using System.Diagnostics.Metrics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using static System.Net.WebRequestMethods;

namespace midaRia
{
    public static class Option
    {
        public const int DEV_SERVER_PORT = 9237;
    }
}
