// Stand-in for SharpDX.MediaFoundation, which the registry here does not serve. It holds only the
// members that src/ calls, with the real signatures. Its one media source reads 16-bit PCM WAV
// files (RIFF "fmt ", "data", and a LIST/INFO/INAM title); anything else fails with
// SharpDXException, as Media Foundation fails on a format it has no handler for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SharpDX.Mathematics.Interop;
using SharpDX.Win32;

namespace SharpDX.MediaFoundation
{
    public static class MediaManager
    {
        /// <summary>
        /// Startup and Shutdown do nothing here, whereas the real ones start and stop the Media
        /// Foundation platform.
        /// </summary>
        public static void Startup(bool useLightVersion = false)
        {
        }

        public static void Shutdown()
        {
        }
    }

    public static class ResultCode
    {
        public static readonly ResultDescriptor Unexpected = new ResultDescriptor(unchecked((int)0xC00D36BB), "SharpDX.MediaFoundation", "MF_E_UNEXPECTED", "Unexpected", "An unexpected error has occurred in the operation requested.");
    }

    public enum SourceReaderIndex
    {
        FirstAudioStream = unchecked((int)0xFFFFFFFD),
        AllStreams = unchecked((int)0xFFFFFFFE),
        MediaSource = unchecked((int)0xFFFFFFFF)
    }

    [Flags]
    public enum SourceReaderFlags
    {
        None = 0,
        Endofstream = 0x2
    }

    [Flags]
    public enum SourceReaderControlFlags
    {
        None = 0
    }

    public class MediaAttributes : IDisposable
    {
        private readonly Dictionary<Guid, object> m_items = new Dictionary<Guid, object>();

        public void Set<T>(Guid guidKey, T value)
        {
            m_items[guidKey] = value;
        }

        public T Get<T>(Guid guidKey)
        {
            object value;
            if (!m_items.TryGetValue(guidKey, out value))
            {
                throw new SharpDXException(WaveSource.AttributeNotFound);
            }
            return (T)value;
        }

        public void Dispose()
        {
        }
    }

    public class MediaType : MediaAttributes
    {
    }

    public class ByteStream : IDisposable
    {
        internal readonly Stream m_stream;
        private readonly MediaAttributes m_attributes = new MediaAttributes();

        public ByteStream(Stream sourceStream)
        {
            m_stream = sourceStream;
        }

        /// <summary>
        /// A byte stream exposes its attribute store, where the content type is kept.
        /// </summary>
        public T QueryInterfaceOrNull<T>() where T : class
        {
            return m_attributes as T;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class MediaFactory
    {
        /// <summary>
        /// The attributes argument is ignored and every byte stream goes to the WAV reader, whereas
        /// Media Foundation picks a source that fits the stream's content.
        /// </summary>
        public static void CreateSourceReaderFromByteStream(ByteStream byteStream, MediaAttributes attributes, SourceReader sourceReader)
        {
            sourceReader.m_source = new WaveSource(byteStream.m_stream);
        }
    }

    public class SourceReader : IDisposable
    {
        internal WaveSource m_source;

        public SourceReader(IntPtr nativePtr)
        {
        }

        /// <summary>
        /// readerIndex is ignored here, so any index selects or deselects the one audio stream.
        /// </summary>
        public void SetStreamSelection(SourceReaderIndex readerIndex, RawBool fSelected)
        {
            m_source.Selected = fSelected;
        }

        public void SetCurrentMediaType(SourceReaderIndex readerIndex, MediaType mediaTypeRef)
        {
            m_source.SetOutputType(mediaTypeRef);
        }

        public MediaType GetCurrentMediaType(SourceReaderIndex readerIndex)
        {
            return m_source.GetOutputType();
        }

        /// <summary>
        /// The stream index and control flags are ignored, and the actual stream index is always
        /// reported as 0.
        /// </summary>
        public Sample ReadSample(SourceReaderIndex dwStreamIndex, SourceReaderControlFlags dwControlFlags, out int dwActualStreamIndexRef, out SourceReaderFlags dwStreamFlagsRef, out long llTimestampRef)
        {
            dwActualStreamIndexRef = 0;
            return m_source.Read(out dwStreamFlagsRef, out llTimestampRef);
        }

        public void SetCurrentPosition(long position)
        {
            m_source.Seek(position);
        }

        /// <summary>
        /// The media source itself and its metadata provider are the services offered; the pointer
        /// handed out is a handle that the wrapper made from it releases.
        /// </summary>
        public IntPtr GetServiceForStream(SourceReaderIndex dwStreamIndex, Guid guidService, Guid riid)
        {
            if (dwStreamIndex != SourceReaderIndex.MediaSource
                || (guidService != Guid.Empty && guidService != WaveSource.MetadataProviderService))
            {
                throw new SharpDXException(WaveSource.UnsupportedService);
            }
            return GCHandle.ToIntPtr(GCHandle.Alloc(m_source));
        }

        public void Dispose()
        {
            m_source = null;
        }
    }

    public abstract class WaveSourceHandle : IDisposable
    {
        private GCHandle m_handle;
        internal readonly WaveSource m_source;

        protected WaveSourceHandle(IntPtr nativePtr)
        {
            m_handle = GCHandle.FromIntPtr(nativePtr);
            m_source = (WaveSource)m_handle.Target;
        }

        public void Dispose()
        {
            if (m_handle.IsAllocated)
            {
                m_handle.Free();
            }
        }
    }

    public class MediaSource : WaveSourceHandle
    {
        public MediaSource(IntPtr nativePtr) : base(nativePtr)
        {
        }

        public void CreatePresentationDescriptor(out PresentationDescriptor presentationDescriptorOut)
        {
            presentationDescriptorOut = new PresentationDescriptor();
        }
    }

    public class PresentationDescriptor : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class MetadataProvider : WaveSourceHandle
    {
        public MetadataProvider(IntPtr nativePtr) : base(nativePtr)
        {
        }

        public Metadata GetMFMetadata(PresentationDescriptor presentationDescriptorRef, int dwStreamIdentifier, int dwFlags)
        {
            return new Metadata(m_source.Title);
        }
    }

    public class Metadata : IDisposable
    {
        private readonly string m_title;

        internal Metadata(string title)
        {
            m_title = title;
        }

        public Variant GetProperty(string wszNameRef)
        {
            if (wszNameRef != "Title" || m_title == null)
            {
                throw new SharpDXException(WaveSource.AttributeNotFound);
            }
            return new Variant { Value = m_title };
        }

        public void Dispose()
        {
        }
    }

    public class Sample : IDisposable
    {
        private readonly byte[] m_data;

        internal Sample(byte[] data)
        {
            m_data = data;
        }

        public int TotalLength
        {
            get { return m_data.Length; }
        }

        public MediaBuffer ConvertToContiguousBuffer()
        {
            return new MediaBuffer(m_data);
        }

        public void Dispose()
        {
        }
    }

    public class MediaBuffer : IDisposable
    {
        private readonly byte[] m_data;
        private GCHandle m_pin;

        internal MediaBuffer(byte[] data)
        {
            m_data = data;
        }

        public IntPtr Lock(out int maxLength, out int currentLength)
        {
            maxLength = currentLength = m_data.Length;
            m_pin = GCHandle.Alloc(m_data, GCHandleType.Pinned);
            return m_pin.AddrOfPinnedObject();
        }

        public void Unlock()
        {
            m_pin.Free();
        }

        public void Dispose()
        {
        }
    }
}
