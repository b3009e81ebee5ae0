using System.Collections.Generic;
using System.IO;

namespace Keppi
{
    public static class M3UParser
    {
        private const string EXTINF = "#EXTINF:";

        /// <summary>
        /// Each entry line opens through FileStreamFactory, a relative one against the playlist's own
        /// folder. An "#EXTINF:seconds,title" line titles the entry after it; other lines starting
        /// with '#' and blank lines are skipped.
        /// </summary>
        public static IList<MediaStream> Parse(StreamReader reader, string filePath)
        {
            var streams = new List<MediaStream>();
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            string title = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.StartsWith(EXTINF))
                {
                    int comma = line.IndexOf(',');
                    title = comma >= 0 ? line.Substring(comma + 1) : null;
                }
                else if (line.Length > 0 && !line.StartsWith("#"))
                {
                    foreach (MediaStream stream in FileStreamFactory.CreateStream(Path.Combine(folder, line)))
                    {
                        if (title != null)
                        {
                            stream.Title = title;
                            stream.PreferMetadataForTitle = false;
                        }
                        streams.Add(stream);
                    }
                    title = null;
                }
            }
            return streams;
        }
    }
}
