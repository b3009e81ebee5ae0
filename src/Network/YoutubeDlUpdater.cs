using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Keppi.Network
{
    public static class YoutubeDlUpdater
    {
        /// <summary>
        /// Answers with the latest youtube-dl version as plain text.
        /// </summary>
        public static string LatestVersionURL = "https://yt-dl.org/update/LATEST_VERSION";

        private static readonly HttpClient s_client = new HttpClient();

        /// <summary>
        /// Compares the installed and the latest version in the background. When the latest is newer,
        /// YoutubeDlUpdateWindow asks on the calling (UI) thread whether to update.
        /// </summary>
        public static void CheckForUpdate()
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Task.Run(() =>
            {
                Version installed;
                Version latest;
                if (FindUpdate(out installed, out latest))
                {
                    dispatcher.BeginInvoke(new Action(() => AskToUpdate(installed, latest)));
                }
            });
        }

        /// <summary>
        /// True when the latest version is newer than the installed one. Without youtube-dl or a
        /// network there is no update to offer.
        /// </summary>
        internal static bool FindUpdate(out Version installed, out Version latest)
        {
            try
            {
                installed = Version.Parse(YoutubeDl.Run("--version").Trim());
                latest = Version.Parse(s_client.GetStringAsync(LatestVersionURL).Result.Trim());
                return latest > installed;
            }
            catch (Exception)
            {
                installed = null;
                latest = null;
                return false;
            }
        }

        private static void AskToUpdate(Version installed, Version latest)
        {
            var window = new YoutubeDlUpdateWindow(installed, latest);
            window.Owner = Application.Current.MainWindow;
            if (window.ShowDialog() == true)
            {
                Update();
            }
        }

        private static void Update()
        {
            string path = YoutubeDl.ExecutablePath;
            var startInfo = new ProcessStartInfo(path, "-U") { UseShellExecute = true };
            if (!Util.IsWritable(path))
            {
                // Installed where only an administrator may write, such as Program Files.
                startInfo.Verb = "runas";
            }
            try
            {
                Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
                // The elevation prompt was declined.
            }
        }
    }
}
