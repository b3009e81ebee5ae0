using System;
using SharpDX;
using SharpDX.MediaFoundation;

namespace Keppi
{
    /// <summary>
    /// Opens a MediaStream's byte stream with a Media Foundation source reader that delivers only
    /// the first audio stream. Dispose releases the reader; the MediaStream stays with its owner.
    /// </summary>
    internal class MediaFoundationDemuxer : IDisposable
    {
        // MF_METADATA_PROVIDER_SERVICE
        private static readonly Guid METADATA_PROVIDER_SERVICE = new Guid("db214084-58a4-4d2e-b84f-6f755b2f7a0d");

        public SourceReader SourceReader { get; private set; }
        public MediaStream Stream { get; private set; }

        public MediaFoundationDemuxer(MediaStream stream)
        {
            Stream = stream;
            SourceReader = new SourceReader(IntPtr.Zero);
            try
            {
                MediaFactory.CreateSourceReaderFromByteStream(stream.MediaFoundationStream, null, SourceReader);
                SourceReader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
                SourceReader.SetStreamSelection(SourceReaderIndex.FirstAudioStream, true);
            }
            catch (SharpDXException e)
            {
                SourceReader.Dispose();
                throw new UnsupportedFileFormatException("Unsupported file format", e);
            }

            if (stream.PreferMetadataForTitle)
            {
                string title = ReadTitle();
                if (title != null)
                {
                    stream.Title = title;
                }
            }
        }

        public void Dispose()
        {
            SourceReader.Dispose();
        }

        private string ReadTitle()
        {
            try
            {
                using (var source = new MediaSource(SourceReader.GetServiceForStream(SourceReaderIndex.MediaSource, Guid.Empty, typeof(MediaSource).GUID)))
                using (var provider = new MetadataProvider(SourceReader.GetServiceForStream(SourceReaderIndex.MediaSource, METADATA_PROVIDER_SERVICE, typeof(MetadataProvider).GUID)))
                {
                    PresentationDescriptor descriptor;
                    source.CreatePresentationDescriptor(out descriptor);
                    using (descriptor)
                    using (Metadata metadata = provider.GetMFMetadata(descriptor, 0, 0))
                    {
                        return metadata.GetProperty("Title").Value as string;
                    }
                }
            }
            catch (SharpDXException)
            {
                // The source has no metadata, or no title in it.
                return null;
            }
        }
    }
}
