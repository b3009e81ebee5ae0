using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using SharpDX;
using Keppi.Network;

namespace Keppi
{
    public partial class VisualizationWindow : PerMonitorDPIAwareWindow
    {
        public static readonly Size DEFAULT_SIZE = new Size(800, 250);

        private const int RING_BUFFER_CAPACITY = 16;

        private readonly Settings m_settings = new Settings();
        private readonly DynamicSizeRingBuffer<SampleSet> m_buffer = new DynamicSizeRingBuffer<SampleSet>(RING_BUFFER_CAPACITY);
        private readonly DispatcherTimer m_trackEndTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        private XAudio2Output m_output;
        private Playlist m_playlist;
        private MediaStream m_stream;
        private MediaFoundationDemuxer m_demuxer;
        private MediaFoundationAudioDecoder m_decoder;

        public VisualizationWindow() : base()
        {
            InitializeComponent();

            m_settings.Load();
            if (!Double.IsNaN(m_settings.WindowBounds.X))
            {
                Left = m_settings.WindowBounds.X;
                Top = m_settings.WindowBounds.Y;
            }
            Width = m_settings.WindowBounds.Width;
            Height = m_settings.WindowBounds.Height;
            WindowState = m_settings.WindowState;

            try
            {
                MediaFoundationAudioDecoder.InitializeMediaFoundation();
            }
            catch (Exception e) when (e is SharpDXException || e is DllNotFoundException)
            {
                Util.ShowError(Environment.OSVersion.Version < new Version(6, 0) ? "MediaFoundationInitFailedOnXP" : "MediaFoundationInitFailed");
                Environment.Exit(1);
            }
            try
            {
                m_output = new XAudio2Output(m_buffer);
            }
            catch (SharpDXException)
            {
                Util.ShowError("AudioOutputInitFailed");
                Environment.Exit(3);
            }
            visualization.Buffer = m_buffer;
            visualization.AudioOutput = m_output;
            m_trackEndTimer.Tick += CheckTrackEnd;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            m_settings.WindowBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            m_settings.WindowState = WindowState;
            m_settings.Save();

            ReleaseTrack();
            ((IDisposable)m_output).Dispose();
            if (m_playlist != null)
            {
                m_playlist.Dispose();
            }
            MediaFoundationAudioDecoder.ShutdownMediaFoundation();
        }

        private void Open(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = TranslationStrings.FilenameFilter, Multiselect = true };
            if (dialog.ShowDialog(this) == true)
            {
                StartPlaylist(new Playlist(dialog.FileNames, StreamType.LocalFile));
            }
        }

        private void OpenURL(object sender, RoutedEventArgs e)
        {
            var window = new OpenURLWindow { Owner = this };
            if (window.ShowDialog() != true)
            {
                return;
            }
            Uri url;
            try
            {
                url = window.URL;
            }
            catch (UriFormatException)
            {
                Util.ShowError("InvalidURL");
                return;
            }
            StartPlaylist(new Playlist(url.AbsoluteUri, StreamType.Network));
        }

        private void OnVisDrop(object sender, VisDropEventArgs e)
        {
            if (m_playlist == null)
            {
                m_playlist = new Playlist();
            }
            m_playlist.AddTracks(e.FilePaths, StreamType.LocalFile);
            if (m_output.State != PlaybackState.Playing && m_output.State != PlaybackState.Paused)
            {
                PlayNextTrack();
            }
        }

        /// <summary>
        /// Pause needs the voice that Play makes, so a click does nothing before anything plays.
        /// </summary>
        private void OnVisualizationClick(object sender, MouseButtonEventArgs e)
        {
            if (m_output.State == PlaybackState.Playing)
            {
                m_output.Pause();
            }
            else if (m_output.State == PlaybackState.Paused)
            {
                m_output.Unpause();
            }
        }

        private void StartPlaylist(Playlist playlist)
        {
            if (m_playlist != null)
            {
                m_playlist.Dispose();
            }
            m_playlist = playlist;
            PlayNextTrack();
        }

        /// <summary>
        /// Plays the first of the remaining tracks that opens; one that fails shows its error and
        /// the next is tried. With none left, playback stays stopped.
        /// </summary>
        private void PlayNextTrack()
        {
            ReleaseTrack();
            Track track;
            while ((track = m_playlist.GetNextTrack()) != null)
            {
                if (OpenTrack(track))
                {
                    m_output.Decoder = m_decoder;
                    m_output.Playlist = m_playlist;
                    visualization.Decoder = m_decoder;
                    Title = DescribeTrack(track.Number, m_stream);
                    m_output.Play();
                    m_trackEndTimer.Start();
                    return;
                }
                ReleaseTrack();
            }
        }

        private bool OpenTrack(Track track)
        {
            Title = TranslationStrings.OpeningStream;
            try
            {
                m_stream = track.Stream ?? OpenStream(track);
                if (m_stream == null)
                {
                    Util.ShowError("NoStreamsFound");
                    return false;
                }
                m_demuxer = new MediaFoundationDemuxer(m_stream);
                m_decoder = new MediaFoundationAudioDecoder(m_demuxer, m_buffer, track.Number);
                return true;
            }
            catch (UnsupportedFileFormatException)
            {
                Util.ShowError("UnsupportedFileFormat");
            }
            catch (YoutubeDlException)
            {
                Util.ShowError("UnsupportedWebsite");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Util.ShowError("ByteStreamOpenFailed");
            }
            return false;
        }

        /// <summary>
        /// A local file may be a playlist of several streams: the first plays now and the rest are
        /// queued in front of the other tracks. A web playlist's other entries go to the end.
        /// </summary>
        private MediaStream OpenStream(Track track)
        {
            if (track.Type == StreamType.Network)
            {
                MediaStream stream = NetworkStreamFactory.CreateStream(track.Origin);
                if (stream.Tracks != null)
                {
                    m_playlist.AddTracks(stream.Tracks, StreamType.Network);
                }
                ((DownloadStream)stream.DotNetStream).UpdateStreamBufferFill += OnBufferFill;
                return stream;
            }

            IList<MediaStream> streams = FileStreamFactory.CreateStream(track.Origin);
            if (streams.Count == 0)
            {
                return null;
            }
            m_playlist.AddTracks(streams.Skip(1).ToList(), track.Number + 1);
            return streams[0];
        }

        private void ReleaseTrack()
        {
            m_trackEndTimer.Stop();
            m_output.Stop();
            m_output.Decoder = null;
            visualization.Decoder = null;
            if (m_decoder != null)
            {
                m_decoder.Dispose();
                m_decoder = null;
            }
            if (m_demuxer != null)
            {
                m_demuxer.Dispose();
                m_demuxer = null;
            }
            if (m_stream != null)
            {
                m_stream.Dispose();
                m_stream = null;
            }
            m_buffer.Clear();
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
        }

        /// <summary>
        /// The track ends once the decoder has reached the end of the file and the output has played
        /// all it was sent. A block holds the decoder's buffer size in shorts, two per frame, which is
        /// FrameLength × SampleRate cut to a whole number (5512 frames at 44100 Hz), so what was sent
        /// is counted in those frames; a millisecond absorbs the float rounding of Position.
        /// </summary>
        private void CheckTrackEnd(object sender, EventArgs e)
        {
            if (m_output.State != PlaybackState.Playing || !m_decoder.FileEnded)
            {
                return;
            }
            double sentSeconds = m_decoder.SequenceNumber * (m_decoder.CalculateBufferSize() / 2) / (double)m_decoder.SampleRate;
            if (m_output.Position >= sentSeconds - 0.001)
            {
                PlayNextTrack();
            }
        }

        /// <summary>
        /// Raised on the download's thread; the taskbar shows how much of the stream has arrived.
        /// </summary>
        private void OnBufferFill(object sender, UpdateStreamBufferFillEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Stream == m_stream)
                {
                    float fill = ((DownloadStream)e.Stream.DotNetStream).BufferFill;
                    TaskbarItemInfo.ProgressState = fill < 1 ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.None;
                    TaskbarItemInfo.ProgressValue = fill;
                }
            }));
        }

        private static string DescribeTrack(int number, MediaStream stream)
        {
            var details = new List<string>();
            if (stream.Format != MediaFormat.UNKNOWN)
            {
                details.Add(stream.Format.ToString());
            }
            if (stream.Bitrate.HasValue)
            {
                details.Add(stream.Bitrate + " kbps");
            }
            if (stream.SampleRate.HasValue)
            {
                details.Add(stream.SampleRate + " Hz");
            }
            string title = String.Format("{0}. {1}", number, stream.Title);
            return details.Count > 0 ? String.Format("{0} ({1})", title, String.Join(", ", details)) : title;
        }
    }
}
