/*
 * Hosts a Win32 child window inside WPF and draws the playing audio into it as a waveform with
 * Direct3D 9, once per WPF frame through CompositionTarget.Rendering. The device, vertex buffer
 * and declaration are built on Loaded and rebuilt on every size change, and SetupDirectXDevice and
 * ReleaseDirectXDevice pair the Rendering subscription with them. Render shares Buffer, Decoder
 * and AudioOutput with the player: it drops sample sets that have scrolled past and keeps the
 * audio output filled. A lost device is rebuilt by a retry thread, and clicks and file drops are
 * raised again as routed events.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Text;
using System.Threading;
using SharpDX;
using SharpDX.Direct3D9;

namespace Keppi
{
    // See: http://stackoverflow.com/questions/2522012/is-there-a-way-to-integrate-directx-into-a-wpf-application/2738188#2738188
    public class Visualization : HwndHost
    {
        public delegate void VisDropEventHandler(object sender, VisDropEventArgs args);
        /// <summary>
        /// Bubbling routed event raised with the sorted paths of files dropped on the child window,
        /// so handlers on ancestors receive it.
        /// </summary>
        public static readonly RoutedEvent VisDropEvent = EventManager.RegisterRoutedEvent(
            "VisDrop", RoutingStrategy.Bubble, typeof(VisDropEventHandler), typeof(Visualization));

        private const int
            CS_PARENTDC         = 0x80,
            WS_CHILD            = 0x40000000,
            WS_EX_ACCEPTFILES   = 0x00000010;

        private const int
            WM_LBUTTONDOWN  = 0x0201,
            WM_DROPFILES    = 0x0233;

        private const int MAX_PATH = 260;

        public event VisDropEventHandler VisDrop
        {
            add { AddHandler(VisDropEvent, value); }
            remove { RemoveHandler(VisDropEvent, value); }
        }

        private readonly SharpDX.Color BACKGROUND_COLOR = new SharpDX.Color(0.0f, 0.0f, 0.0f);
        private readonly SharpDX.Color LINE_COLOR = new SharpDX.Color(0.0f, 0.75f, 0.0f);

        /// <summary>
        /// Created with the control and disposed in DestroyWindowCore; every device rebuild reuses
        /// this instance.
        /// </summary>
        private Direct3D m_direct3D = new Direct3D();

        /// <summary>
        /// Assigned from outside; Render reads Buffer and AudioOutput only while Decoder is
        /// non-null.
        /// </summary>
        public AudioDecoder Decoder;
        public DynamicSizeRingBuffer<SampleSet> Buffer;
        public IAudioOutput AudioOutput;
        private Device m_device;
        private Size2 m_size;
        private VertexBuffer m_vertexBuffer;
        private VertexDeclaration m_vertexDeclaration;
        /// <summary>
        /// Read on Loaded; Render divides by it when it places the window of samples to draw.
        /// </summary>
        private uint m_displayRefreshRate;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr hDrop, uint iFile,
            StringBuilder buffer, uint cch);

        [DllImport("shell32.dll")]
        private static extern void DragFinish(IntPtr hDrop);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        /// <summary>
        /// Runs when WPF creates the hosted window, so the Loaded and SizeChanged handlers are
        /// attached here. The child window starts at zero size, and WS_EX_ACCEPTFILES lets it
        /// receive WM_DROPFILES.
        /// </summary>
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            Loaded += OnLoad;
            SizeChanged += OnResize;

            HwndSource hwndSource = new HwndSource(
                CS_PARENTDC, WS_CHILD, WS_EX_ACCEPTFILES, 0, 0, 0, 0,
                "VisualizationRenderingWindow", hwndParent.Handle);
            
            return new HandleRef(this, hwndSource.Handle);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            if (m_device != null)
            {
                ReleaseDirectXDevice();
            }
            m_direct3D.Dispose();
            m_direct3D = null; // Must be set to null to prevent possible double-disposal
        }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            switch (msg)
            {
                // Messages to the child window bypass WPF input, so a left click is raised again
                // as MouseLeftButtonDown on this element.
                case WM_LBUTTONDOWN:
                    MouseButtonEventArgs mouseArgs = new MouseButtonEventArgs(
                        InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Left){
                        RoutedEvent = UIElement.MouseLeftButtonDownEvent
                    };
                    RaiseEvent(mouseArgs);
                    return IntPtr.Zero;

                case WM_DROPFILES:
                    // GetPathsOfDroppedFiles finishes the drop handle, so the handle must not be
                    // used after this call.
                    string[] filePaths = GetPathsOfDroppedFiles(wParam);
                    RoutedEventArgs args = new VisDropEventArgs(VisDropEvent, filePaths);
                    RaiseEvent(args);
                    return IntPtr.Zero;
            }
            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            m_size = new Size2((int)ActualWidth, (int)ActualHeight);
            m_displayRefreshRate = Util.GetRefreshRate();
            // A resize before Loaded may already have built a device.
            if (m_device != null)
            {
                ReleaseDirectXDevice();
            }
            try
            {
                SetupDirectXDevice();
            }
            catch (SharpDXException)
            {
                Util.ShowError("Direct3DInitFailed");
                // Without a device nothing can be drawn, so the process exits with code 2 after
                // the error is shown.
                Environment.Exit(2);
            }
        }

        private void OnResize(object sender, SizeChangedEventArgs e)
        {
            // The back buffer and the vertex buffer are both sized from m_size, so the whole
            // device is rebuilt for the new size.
            if (m_device != null)
            {
                ReleaseDirectXDevice();
            }
            m_size = new Size2((int)e.NewSize.Width, (int)e.NewSize.Height);
            // Leaving m_device null makes Render return at once until a non-zero size arrives.
            if (m_size.Width == 0)
            {
                // Probably because the window was minimized
                return;
            }
            SetupDirectXDevice();
            // HwndHost.UpdateWindowPos moves and resizes the child window to match this element's
            // new layout.
            UpdateWindowPos();
        }

        void OnMove(object sender, EventArgs e)
        {
            UpdateWindowPos();
        }

        private void SetupDirectXDevice()
        {
            GPUChooser chooser = new GPUChooser();
            int gpu = chooser.Choose(m_direct3D);

            var presentParameters = new PresentParameters(m_size.Width, m_size.Height);
            m_device = new Device(m_direct3D, gpu, DeviceType.Hardware, this.Handle,
                CreateFlags.HardwareVertexProcessing | CreateFlags.FpuPreserve, presentParameters);

            // One 20-byte vertex per pixel column, 16 bytes of position and 4 of colour, and one
            // more for the end of Render's flat line: an 800-pixel width needs 16020 bytes.
            m_vertexBuffer = new VertexBuffer(m_device, 20 * (m_size.Width + 1), Usage.WriteOnly,
                VertexFormat.None, Pool.Managed);

            // Each vertex is a pre-transformed float4 position at offset 0 followed by a colour at
            // offset 16, which matches the 20-byte stride Render passes to SetStreamSource.
            var vertexElements = new[]{
                new VertexElement(0, 0, DeclarationType.Float4,
                    DeclarationMethod.Default, DeclarationUsage.PositionTransformed, 0),
                new VertexElement(0, 16, DeclarationType.Color,
                    DeclarationMethod.Default, DeclarationUsage.Color, 0),
                VertexElement.VertexDeclarationEnd
            };
            m_vertexDeclaration = new VertexDeclaration(m_device, vertexElements);
            m_device.VertexDeclaration = m_vertexDeclaration;

            // Render is attached only once the device exists, and ReleaseDirectXDevice detaches
            // it. Each setup must be paired with one release, or Render would run twice per frame.
            CompositionTarget.Rendering += Render;
        }

        /// <summary>
        /// Callers check m_device first, since its Dispose is called without a null check; the
        /// vertex buffer and declaration may be null after a setup that failed partway.
        /// </summary>
        private void ReleaseDirectXDevice()
        {
            CompositionTarget.Rendering -= Render;
            m_vertexBuffer?.Dispose();
            m_vertexBuffer = null;
            m_vertexDeclaration?.Dispose();
            m_vertexDeclaration = null;
            m_device.Dispose();
            m_device = null;
        }

        /// <summary>
        /// Runs on the UI thread; a failure releases what was built and leaves m_device null, so
        /// the retry loop tries again a second later.
        /// </summary>
        private void DoResetLostDirectXDevice(bool restartPlayback)
        {
            try
            {
                SetupDirectXDevice();
                if (restartPlayback)
                {
                    AudioOutput.Unpause();
                    AudioOutput.FillBuffer();
                }
            }
            catch (SharpDXException)
            {
                // That didn't work; try next time
                if (m_device != null)
                {
                    ReleaseDirectXDevice();
                }
            }
        }

        /// <summary>
        /// Called from Render when Present reports a lost device. The device is dropped at once and
        /// playback paused if it was running. A background thread then asks the UI thread every
        /// second to rebuild until m_device is set, and unpauses and refills the audio if it had
        /// been playing.
        /// </summary>
        private void ResetLostDirectXDevice()
        {
            ReleaseDirectXDevice();
            bool wasPlaying = AudioOutput.State == PlaybackState.Playing;
            if (wasPlaying)
            {
                AudioOutput.Pause();
            }

            Thread resetThread = new Thread(() =>
            {
                while (m_device == null)
                {
                    Thread.Sleep(1000);
                    Dispatcher.Invoke(() => DoResetLostDirectXDevice(wasPlaying));
                }
            });
            // A background thread does not keep the process alive once the window has closed.
            resetThread.IsBackground = true;
            resetThread.Start();
        }

        /// <summary>
        /// Rendering handler: clears to black, keeps the audio queue filled while playing, then
        /// draws one vertex per pixel column from the samples around the playback position and
        /// presents the frame.
        /// </summary>
        public void Render(object sender, EventArgs e)
        {
            if (m_device == null)
            {
                return;
            }

            m_device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, BACKGROUND_COLOR, 1.0f, 0);
            m_device.BeginScene();

            if (Decoder != null && !Decoder.FileEnded
                    && AudioOutput.State == PlaybackState.Playing)
            {
                AudioOutput.FillBuffer();
            }

            if (Decoder != null && Buffer.Count > 0)
            {
                // Start time in seconds of the samples to draw: the playback position plus 1.5
                // refresh periods, minus half the width's worth of samples, and never below 0. For
                // example, a width of 800 at 44100 Hz moves the start back 400/44100 ≈ 0.0091 s.
                var pos = Math.Max(AudioOutput.Position + 1.5f / m_displayRefreshRate
                    - (m_size.Width / 2) / Decoder.SampleRate, 0);
                // Start time of the oldest buffered set; for example, sequence number 10 with a
                // FrameLength of 0.1 s gives 1.0 s.
                var bufStartPos = Buffer.First().SequenceNumber * Decoder.FrameLength;
                // Whole sets that lie before pos are dropped: with that start of 1.0 s and pos at
                // 1.25 s, two sets go. A negative count means pos is earlier than anything
                // buffered, so drawing starts at the buffer's start instead.
                var buffersToRemove = (int) Math.Floor((pos - bufStartPos) / Decoder.FrameLength);
                
                if (buffersToRemove < 0)
                {
                    pos = bufStartPos;
                    buffersToRemove = 0;
                }
                Buffer.PopMultiple(buffersToRemove);

                var enumerator = Buffer.GetEnumerator();
                enumerator.MoveNext();
                var sampleSet = enumerator.Current;
                var sampleSetPos = sampleSet.SequenceNumber * Decoder.FrameLength;
                // Offset into the first remaining set, in samples. For example, pos 1.25 s in a
                // set starting at 1.2 s at 44100 Hz gives about 2205. Past the set's end, the next
                // set is used from its start.
                var sampleIndex = (int)((pos - sampleSetPos) * Decoder.SampleRate);
                if (sampleIndex >= sampleSet.Length)
                {
                    enumerator.MoveNext();
                    sampleSet = enumerator.Current;
                    sampleIndex = 0;
                }

                Vertex vertex = new Vertex();
                vertex.Color = LINE_COLOR;
                vertex.Position.Z = 0.5f;
                vertex.Position.W = 1.0f;
                // Offsets of 0 and 0 lock the whole buffer, and the returned stream's position
                // counts the bytes written.
                var vertexData = m_vertexBuffer.Lock(0, 0, LockFlags.None);
                for (int i = 0; i < m_size.Width; i++)
                {
                    vertex.Position.X = i;
                    vertex.Position.Y = SampleToYCoordinate(sampleSet.GetMeanSample(sampleIndex));
                    vertexData.Write(vertex);
                    sampleIndex++;
                    if (sampleIndex >= sampleSet.Length)
                    {
                        bool nextSampleSetAvailable = false;
                        try
                        {
                            if (enumerator.MoveNext())
                            {
                                sampleSet = enumerator.Current;
                                nextSampleSetAvailable = true;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            // enumerator.MoveNext() may throw an exception if the buffer is
                            // modified by its producer thread. In that case, decode
                            // the next sample set directly.
                        }
                        if (!nextSampleSetAvailable)
                        {
                            if (Decoder.FileEnded)
                            {
                                // When the file has ended and no set remains, the strip stops
                                // early and the flat line below closes it.
                                break;
                            }
                            else
                            {
                                sampleSet = Decoder.Decode();
                            }
                        }
                        sampleIndex = 0;
                    }
                }

                // Horizontal line if necessary; d3d9 doesn't draw the last pixel of a line
                if (vertex.Position.X < m_size.Width - 1)
                {
                    // Only an early break reaches this point. The last vertex then sits at X = i,
                    // so the two added vertices bring the total to i + 3, within the Width + 1
                    // vertices allocated.
                    vertex.Position.Y = m_size.Height / 2;
                    vertexData.Write(vertex);
                    vertex.Position.X = m_size.Width;
                    vertex.Position.Y = m_size.Height / 2;
                    vertexData.Write(vertex);
                }

                // A line strip of n vertices has n − 1 segments; a full 800-pixel frame writes
                // 16000 bytes, which is 800 vertices and 799 segments.
                var numberOfLineSegments = (int)vertexData.Position / 20 - 1;
                m_vertexBuffer.Unlock();
                m_device.SetStreamSource(0, m_vertexBuffer, 0, 20);
                m_device.DrawPrimitives(PrimitiveType.LineStrip, 0, numberOfLineSegments);
            }

            m_device.EndScene();
            try
            {
                m_device.Present();
            }
            catch (SharpDXException se)
            {
                // Only lost-device results start a rebuild; any other Present failure is ignored
                // for this frame.
                if (se.ResultCode == SharpDX.Direct3D9.ResultCode.DeviceLost
                    || se.ResultCode == SharpDX.Direct3D9.ResultCode.DeviceNotReset)
                {
                    ResetLostDirectXDevice();
                }
            }
        }

        private float SampleToYCoordinate(short sample)
        {
            // Maps a 16-bit sample to a row, with 0 at mid-height and positive values upward; at a
            // height of 400, 32767 gives 0 and 16384 gives about 100.
            return m_size.Height / 2 - (sample / 32767.0f * m_size.Height / 2.0f);
        }

        private static string[] GetPathsOfDroppedFiles(IntPtr hDrop)
        {
            const uint fileIndexToGetFilesCount = 0xFFFFFFFF;
            
            // Index 0xFFFFFFFF makes DragQueryFile return the number of dropped files instead of a
            // path.
            var numberOfFiles = DragQueryFile(hDrop, fileIndexToGetFilesCount, null, 0);
            var filePaths = new string[numberOfFiles];
            for (uint i = 0; i < numberOfFiles; ++i)
            {
                var pathBuffer = new StringBuilder(MAX_PATH);
                DragQueryFile(hDrop, i, pathBuffer, (uint) pathBuffer.Capacity);
                filePaths[i] = pathBuffer.ToString();
            }
            // Releases the drop handle that came with WM_DROPFILES.
            DragFinish(hDrop);
            
            // StrCmpLogicalW compares runs of digits as numbers, so file2 sorts before file10.
            Array.Sort(filePaths, StrCmpLogicalW);
            
            return filePaths;
        }
    }
}
