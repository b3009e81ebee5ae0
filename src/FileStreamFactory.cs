/*
 * Opens a file for reading and turns it into media streams. A playlist, recognised by an .m3u or
 * .m3u8 extension or by a leading #EXTM3U marker, goes to M3UParser with a matching text encoding.
 * Any other file becomes one MediaStream wrapping the open file. For a playlist the reader closes
 * the file stream after parsing; otherwise the returned MediaStream keeps it in DotNetStream and
 * disposes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Keppi
{
    public static class FileStreamFactory
    {
        public static IList<MediaStream> CreateStream(string filePath)
        {
            Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

            IList<MediaStream> streams;
            Encoding encoding;
            if (IsM3U(filePath, stream, out encoding))
            {
                using (StreamReader reader = new StreamReader(stream, encoding))
                {
                    streams = M3UParser.Parse(reader, filePath);
                }
            }
            else
            {
                MediaStream mediaStream = new MediaStream(new SharpDX.MediaFoundation.ByteStream(stream), Basename(filePath));
                mediaStream.Origin = filePath;
                mediaStream.PreferMetadataForTitle = true;
                mediaStream.IsNetworkStream = false;
                mediaStream.DotNetStream = stream;
                return new List<MediaStream> { mediaStream };
            }
            return streams;
        }

        private static string Basename(string filePath)
        {
            // With no backslash, LastIndexOf gives -1, so the whole path is returned.
            return filePath.Substring(filePath.LastIndexOf('\\') + 1);
        }

        private static bool IsM3U(string filePath, Stream stream, out Encoding encoding)
        {
            if (string.Equals(Path.GetExtension(filePath), ".m3u", StringComparison.OrdinalIgnoreCase))
            {
                encoding = Encoding.Default;
                return true;
            }
            if (string.Equals(Path.GetExtension(filePath), ".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                encoding = Encoding.UTF8;
                return true;
            }

            byte[] header = new byte[10];
            stream.Read(header, 0, 10);
            // Rewinds so the parser or ByteStream reads from the first byte; a file shorter than
            // ten bytes leaves the rest of the header zero.
            stream.Position = 0;

            if (Encoding.UTF8.GetString(header).StartsWith("#EXTM3U"))
            {
                encoding = Encoding.UTF8;
                return true;
            }
            encoding = null;
            return false;
        }
    }
}
