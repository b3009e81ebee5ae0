using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Keppi
{
    public abstract class PerMonitorDPIAwareWindow : Window
    {
        private const int TITLE_BAR_HEIGHT = 48; // px
        
        public PerMonitorDPIAwareWindow()
        {
            this.Loaded += OnLoad;
        }

        protected virtual void OnLoad(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);

            // See: https://msdn.microsoft.com/en-us/library/ms633512(v=vs.85).aspx
            float presentationSourceScale = (float) PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
            // M11 is the source's DPI scale relative to 96, so a scale of 1.25 gives a system DPI
            // of 120.
            float systemDPI = 96.0f * presentationSourceScale;

            var monitorDPI = Util.GetMonitorDPI(helper.Handle);
            // A 144 DPI monitor under a 96 DPI system gives 1.5; equal DPIs give 1 and leave the
            // size unchanged.
            var scaleFactor = monitorDPI / systemDPI;
                        
            Width *= scaleFactor;
            Height = ChooseHeight(scaleFactor);
            
            ChangeWindowScale(scaleFactor);
        }

        private double ChooseHeight(float scaleFactor)
        {
            if (Environment.OSVersion.Version >= new Version(10, 0))
            {
                // In Windows 10, the height is scaled like the width
                return scaleFactor * Height;
            }
            else
            {
                // In Windows 8.1, a non-client-client area is taken up by the window title, which is not
                // managed by us, but the OS. Therefore, we should not include the height of the window title into our scaling computations
                
                var clientAreaHeight = (int) (Height - TITLE_BAR_HEIGHT);
                return scaleFactor * clientAreaHeight + TITLE_BAR_HEIGHT;
            }
        }
        
        protected void ChangeWindowScale(float scaleFactor)
        {
            // The window's first visual child must be a FrameworkElement or this cast throws; the
            // transform scales all of its content.
            var child = (FrameworkElement) GetVisualChild(0);
            child.LayoutTransform = new ScaleTransform(scaleFactor, scaleFactor);
        }
    }
}
