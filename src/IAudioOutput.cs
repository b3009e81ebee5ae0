namespace Keppi
{
    public interface IAudioOutput
    {
        string Name { get; }
        PlaybackState State { get; }

        /// <summary>
        /// Seconds of the current track played so far.
        /// </summary>
        float Position { get; }
        AudioDecoder Decoder { get; set; }
        Playlist Playlist { get; set; }

        void Play();
        void Stop();
        void Pause();
        void Unpause();

        /// <summary>
        /// Sends decoded audio to the device until its queue is full again.
        /// </summary>
        void FillBuffer();
    }
}
