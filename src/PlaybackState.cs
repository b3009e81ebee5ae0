namespace Keppi
{
    public enum PlaybackState
    {
        NotStarted,
        Playing,
        Paused,
        Stopped
    }
}
