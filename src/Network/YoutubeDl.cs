using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Keppi.Network
{
    internal static class YoutubeDl
    {
        /// <summary>
        /// On Windows youtube-dl.exe beside the program, elsewhere youtube-dl on the PATH.
        /// </summary>
        public static string ExecutablePath
        {
            get
            {
                return OperatingSystem.IsWindows() ? Path.Combine(Util.GetProcessDirectory(), "youtube-dl.exe") : "youtube-dl";
            }
        }

        /// <summary>
        /// Returns what youtube-dl writes to its standard output, decoded with StringDecoder.
        /// </summary>
        public static string Run(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(ExecutablePath)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Win32Exception e)
            {
                throw new YoutubeDlException("youtube-dl could not be started", e);
            }
            using (process)
            using (var output = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new YoutubeDlException(String.Format("youtube-dl {0} exited with code {1}", String.Join(" ", arguments), process.ExitCode));
                }
                output.Position = 0;
                return StringDecoder.Decode(output);
            }
        }
    }
}
