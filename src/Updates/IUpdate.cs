namespace TordaVel.Updates
{
    /// <summary>
    /// Return true to stop the download.
    /// </summary>
    public delegate bool DownloadProgressCallback(int progress);

    public enum UpdateTerminationStatus
    {
        None,
        Canceled,
        Completed,
        Corrupted,
        Failed
    }

    public interface IUpdate
    {
        void Check(bool async = true);
        void Download(bool async = true);
        void Install(bool async = true);
        void Cancel();
    }
}
