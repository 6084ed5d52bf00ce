using System;
using System.Diagnostics;

namespace TorveNor.Util
{
    /// <summary>
    /// Opens a URL or a folder with the desktop's default program, as Process.Start does on
    /// Windows. Mono's shell execute fails on Linux even where xdg-open is installed, so there
    /// xdg-open is started directly.
    /// </summary>
    internal class DesktopShell
    {
        public static void Open(string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false });
            }
            else
            {
                Process.Start(target);
            }
        }
    }
}
