using System;

namespace Keppi.Network
{
    /// <summary>
    /// youtube-dl could not be started, or it could not handle the URL it was given.
    /// </summary>
    public class YoutubeDlException : Exception
    {
        public YoutubeDlException(string message, Exception innerException)
            :base (message, innerException)
        {

        }

        public YoutubeDlException(string message)
            :this(message, null)
        {

        }
    }
}
