/*
 * Builds test fixtures: an in-memory 16-bit WAV whose samples encode their own positions, a unique
 * temporary folder, and a small HTTP server. Add and the server's background loop share the path
 * table under a lock, so bodies can be registered or replaced while the loop runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Keppi.Tests
{
    /// <summary>
    /// WAV files and a loopback web server for the tests.
    /// </summary>
    static class TestMedia
    {
        /// <summary>
        /// 16-bit PCM; frame i of channel c holds i * channels + c, so every sample tells its place.
        /// </summary>
        public static byte[] Wave(int frames, int channels, int sampleRate, string title = null)
        {
            // The sample data is built first, so its byte length is known when the data chunk
            // header is written.
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            for (int i = 0; i < frames * channels; i++)
            {
                // The cast wraps past 32767, so positions stay distinct only up to 32768 samples.
                // 2500 stereo frames use 5000.
                writer.Write((short)i);
            }

            var file = new MemoryStream();
            writer = new BinaryWriter(file);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(0);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            // Byte rate and block align for 16-bit samples: 8000 Hz stereo gives 32000 bytes per
            // second and 4 bytes per frame.
            writer.Write(sampleRate * channels * 2);
            writer.Write((short)(channels * 2));
            writer.Write((short)16);
            if (title != null)
            {
                // Null-terminated and padded to an even length, as RIFF chunks are.
                byte[] name = Encoding.UTF8.GetBytes(title + (title.Length % 2 == 0 ? "\0\0" : "\0"));
                writer.Write(Encoding.ASCII.GetBytes("LIST"));
                writer.Write(12 + name.Length);
                writer.Write(Encoding.ASCII.GetBytes("INFOINAM"));
                writer.Write(name.Length);
                writer.Write(name);
            }
            writer.Write(Encoding.ASCII.GetBytes("data"));
            // The data size is in bytes, so 2500 stereo frames give 10000.
            writer.Write((int)data.Length);
            writer.Write(data.ToArray());
            return file.ToArray();
        }

        public static string TempFolder()
        {
            // A GUID in N form keeps the folders of separate tests or runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "keppi-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Serves fixed bodies on 127.0.0.1 at a free port; any other path answers 404.
    /// </summary>
    sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<string, KeyValuePair<string, byte[]>> m_files = new Dictionary<string, KeyValuePair<string, byte[]>>();

        public string BaseURL { get; private set; }

        public LoopbackServer()
        {
            // Binding port 0 makes the system pick a free port, which is read and then released
            // for HttpListener to claim.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseURL = String.Format("http://127.0.0.1:{0}/", port);
            m_listener.Prefixes.Add(BaseURL);
            m_listener.Start();
            // Serve runs on the thread pool and is not awaited, and it answers one request at a
            // time.
            Task.Run(Serve);
        }

        public void Add(string path, string contentType, byte[] body)
        {
            lock (m_files)
            {
                m_files[path] = new KeyValuePair<string, byte[]>(contentType, body);
            }
        }

        private async Task Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Waiting fails once the listener is stopped, which ends the loop.
                    return;
                }
                KeyValuePair<string, byte[]> file;
                bool found;
                lock (m_files)
                {
                    // Keys are request paths without the leading slash, so /tone.wav finds
                    // tone.wav.
                    found = m_files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out file);
                }
                if (found)
                {
                    context.Response.ContentType = file.Key;
                    context.Response.ContentLength64 = file.Value.Length;
                    context.Response.OutputStream.Write(file.Value, 0, file.Value.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing sends the response, including a 404 with an empty body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }
}
