/*
 * A playlist entry that pairs a source string, a stream type and a number, optionally with an
 * opened MediaStream that Dispose releases. Tracks built from a string hold no stream, so
 * disposing them does nothing.
 */
using System;

namespace Keppi
{
    public class Track : IDisposable
    {
        public MediaStream Stream;
        public string Origin;
        public StreamType Type;
        public int Number;
        
        public Track(string origin, StreamType type, int number)
        {
            Stream = null;
            Origin = origin;
            Type = type;
            Number = number;
        }

        public Track(MediaStream stream, int number)
        {
            Stream = stream;
            Origin = stream.Origin;
            // The type follows the stream's IsNetworkStream flag.
            Type = stream.IsNetworkStream ? StreamType.Network : StreamType.LocalFile;
            Number = number;
        }

        public void Dispose()
        {   
            if (Stream != null)
            {
                Stream.Dispose();
            }
        }
    }
}
