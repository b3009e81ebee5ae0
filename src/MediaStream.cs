/*
 * Holds one playable source as a Media Foundation ByteStream plus public descriptive fields, with
 * Format set to UNKNOWN when none is given. Dispose closes and releases the ByteStream and
 * disposes the optional .NET stream behind it.
 */
using System;
using System.IO;
using SharpDX.MediaFoundation;
using Keppi.Network;

namespace Keppi
{
    public class MediaStream : IDisposable
    {
        public MediaFormat Format;
        public string Title;
        public string Origin;
        public bool IsNetworkStream;
        public int? Bitrate;
        public int? SampleRate;
        public TrackList Tracks;
        public Stream DotNetStream;

        public virtual ByteStream MediaFoundationStream { get; private set; }

        public bool PreferMetadataForTitle = true;

        public MediaStream(ByteStream stream, MediaFormat format, string title)
        {
            this.MediaFoundationStream = stream;
            this.Format = format;
            this.Title = title;
        }

        public MediaStream(ByteStream stream, string title)
            :this(stream, MediaFormat.UNKNOWN, title)
        {

        }

        public virtual void Dispose()
        {
            // Nulling the property makes a repeated Dispose skip the ByteStream.
            if (MediaFoundationStream != null)
            {
                MediaFoundationStream.Close();
                MediaFoundationStream.Dispose();
                MediaFoundationStream = null;
            }
            if (DotNetStream != null)
            {
                DotNetStream.Dispose();
            }
        }
    }
}
