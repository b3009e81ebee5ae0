using System;
using System.IO;
using System.Text;
using Ude;

namespace Keppi.SimpleHelpers
{
    /// <summary>
    /// Detects the character set of a stream with Ude. Complete gives null when nothing was detected
    /// or the detected charset has no .NET encoding.
    /// </summary>
    public class FileEncoding
    {
        private readonly CharsetDetector m_detector = new CharsetDetector();

        static FileEncoding()
        {
            // Code pages such as windows-1252 are not in .NET by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Reads the stream from its current position to its end.
        /// </summary>
        public void Detect(Stream stream)
        {
            m_detector.Feed(stream);
        }

        public Encoding Complete()
        {
            m_detector.DataEnd();
            if (m_detector.Charset == null)
            {
                return null;
            }
            try
            {
                return Encoding.GetEncoding(m_detector.Charset);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
