/*
 * Small helpers for the account move: the BRISATRO folder (the one above the launcher's folder, as
 * LocusGetLatestNodeVersion finds it) and showing a folder in Explorer, which happens on Windows
 * only.
 */
using System;
using System.Diagnostics;

namespace GalnoZo
{
    public static class Util
    {
        /// <summary>
        /// False with an empty path when the launcher's folder has no parent, so paths built from
        /// it become relative to the working directory.
        /// </summary>
        public static bool GetBrisatroPath(out string path)
        {
            return LocusGetLatestNodeVersion.get_save_node_version_path(out path);
        }

        public static void OpenDirectory(string path)
        {
            if (!OperatingSystem.IsWindows())
                return;
            Process.Start("explorer.exe", "\"" + path + "\"");
        }
    }
}
