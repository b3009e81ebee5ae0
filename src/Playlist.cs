/*
 * Holds tracks in a queue that GetNextTrack consumes from front to back, each track carrying a
 * number that starts at 1. String sources are appended after the current last number, while opened
 * streams go in front and push the queued tracks' numbers back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Keppi
{
    public class Playlist : IDisposable
    {
        public int Count
        {
            get { return m_tracks.Count; }
        }
        
        private Queue<Track> m_tracks = new Queue<Track>();
        
        public Playlist() { }

        public Playlist(string onlyTrack, StreamType type)
        {
            m_tracks.Enqueue(new Track(onlyTrack, type, 1));
        }

        public Playlist(IList<string> tracks, StreamType type)
        {
            for (int i = 0; i < tracks.Count; i++)
            {
                m_tracks.Enqueue(new Track(tracks[i], type, i + 1));
            }
        }

        /// <summary>
        /// Example: with queued tracks numbered 1 and 2, three streams added with firstTrackNumber
        /// 1 become tracks 1, 2 and 3, and the old tracks become 4 and 5.
        /// </summary>
        public void AddTracks(IList<MediaStream> tracks, int firstTrackNumber)
        {
            var tempQueue = m_tracks.ToArray();
            m_tracks.Clear();
            
            for (int i = 0; i < tracks.Count; i++)
            {
                m_tracks.Enqueue(new Track(tracks[i], firstTrackNumber + i));
            }
            
            foreach (var track in tempQueue)
            {
                track.Number += tracks.Count;
                m_tracks.Enqueue(track);
            }
        }

        public void AddTracks(IEnumerable<string> tracks, StreamType type)
        {
            // On an empty queue the new tracks are numbered from 1.
            var lastTrack = m_tracks.LastOrDefault();
            int lastTrackNumber = lastTrack != null ? lastTrack.Number : 0;
            foreach (var track in tracks)
            {
                m_tracks.Enqueue(new Track(track, type, ++lastTrackNumber));
            }
        }

        /// <summary>
        /// Disposes only the tracks still queued; tracks already returned by GetNextTrack are left
        /// for the caller to dispose.
        /// </summary>
        public void Dispose()
        {
            foreach (Track track in m_tracks)
            {
                track.Dispose();
            }
        }

        public Track GetNextTrack()
        {
            if (m_tracks.Count > 0)
                return m_tracks.Dequeue();
            else
                return null;
        }
    }
}
