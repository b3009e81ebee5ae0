namespace Keppi
{
    public enum StreamType
    {
        LocalFile,
        Network
    }
}
