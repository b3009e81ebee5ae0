/*
 * Exception for media that cannot be decoded; the audio decoder throws it wrapping the
 * SharpDXException raised while setting up PCM output.
 */
using System;

namespace Keppi
{
    public class UnsupportedFileFormatException : Exception
    {
        public UnsupportedFileFormatException(string message, Exception innerException)
            :base (message, innerException)
        {

        }

        public UnsupportedFileFormatException(string message)
            :this(message, null)
        {

        }
    }
}
