using System.Collections.Generic;

namespace Keppi.Network
{
    /// <summary>
    /// The URLs of a web playlist's entries that are still to be played.
    /// </summary>
    public class TrackList : List<string>
    {
        public TrackList(IEnumerable<string> urls) : base(urls)
        {
        }
    }
}
