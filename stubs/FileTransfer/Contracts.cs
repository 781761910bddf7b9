// Stand-in for the host's file-transfer framework: the contracts a protocol handler plug-in
// implements and the plain context and settings a host hands to it through MEF.
namespace SAP.VE.FileTransfer
{
    using System;

    public enum DownloadTaskStatus
    {
        NotStarted,
        InQueue,
        InProgress,
        Finished,
        Canceled,
        Error
    }

    public interface IProtocolHandler
    {
        IDownloadTask CreateDownloadTask(string uri, string localFolder);
    }

    public interface IDownloadTask
    {
        event EventHandler<DownloadTaskStatusChangedEventArgs> StatusChanged;
        event EventHandler<DownloadTaskProgressChangedEventArgs> ProgressChanged;
        event EventHandler<DownloadTaskMessageReportedEventArgs> MessageReported;

        string Uri { get; }
        string LocalFullPath { get; }
        string ContentType { get; }
        DownloadTaskStatus Status { get; }
        IDownloadTaskError Error { get; }

        void Start(IDownloadTaskGroup group);
        void Cancel();
        bool Wait(int timeout);
    }

    public interface IDownloadTaskGroup
    {
        void AddTask(IDownloadTask task);
    }

    public interface IDownloadTaskError
    {
        /// <summary>A code a host can act on, such as the HTTP status; 0 when there is none.</summary>
        int Code { get; }
        string Message { get; }
    }

    public class DownloadTaskError : IDownloadTaskError
    {
        public DownloadTaskError(string message)
        {
            Message = message;
        }

        public int Code { get { return 0; } }

        public string Message { get; private set; }
    }

    public interface IDownloadTaskInstrumentation
    {
        DownloadTaskInstrumentationCounters Counters { get; }
    }

    /// <summary>
    /// Durations in milliseconds, speed in bytes per second, size in bytes.
    /// </summary>
    public struct DownloadTaskInstrumentationCounters
    {
        public long TotalDuration { get; set; }
        public long InQueueDuration { get; set; }
        public long InProgressDuration { get; set; }
        public long ResponseDuration { get; set; }
        public long DownloadDuration { get; set; }
        public long AverageDownloadSpeed { get; set; }
        public long ContentSize { get; set; }
        public int RedirectionCount { get; set; }
    }

    public interface IDownloadContext
    {
        bool AllowAnyUrlRedirection { get; }
        bool IsAllowedUrlRedirection(string fromUrl, string toUrl);
    }

    public interface ISettings
    {
        int MaxDownloadRedirectionCount { get; }
    }

    /// <summary>
    /// Allows a redirection to another URL of the same host, or to any URL when
    /// AllowAnyUrlRedirection is set.
    /// </summary>
    public class DownloadContext : IDownloadContext
    {
        public bool AllowAnyUrlRedirection { get; set; }

        public bool IsAllowedUrlRedirection(string fromUrl, string toUrl)
        {
            return new Uri(fromUrl).Host == new Uri(toUrl).Host;
        }
    }

    public class Settings : ISettings
    {
        public int MaxDownloadRedirectionCount { get; set; }
    }

    public class DownloadTaskStatusChangedEventArgs : EventArgs
    {
        public DownloadTaskStatusChangedEventArgs(DownloadTaskStatus oldStatus, DownloadTaskStatus newStatus)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public DownloadTaskStatus OldStatus { get; private set; }
        public DownloadTaskStatus NewStatus { get; private set; }
    }

    /// <summary>
    /// Percentage is -1 and ContentLength is -1 when the length is unknown. Speed is in bytes per
    /// second.
    /// </summary>
    public class DownloadTaskProgressChangedEventArgs : EventArgs
    {
        public DownloadTaskProgressChangedEventArgs(int percentage, long bytesRead, long contentLength, long speed)
        {
            Percentage = percentage;
            BytesRead = bytesRead;
            ContentLength = contentLength;
            Speed = speed;
        }

        public int Percentage { get; private set; }
        public long BytesRead { get; private set; }
        public long ContentLength { get; private set; }
        public long Speed { get; private set; }
    }

    public class DownloadTaskMessageReportedEventArgs : EventArgs
    {
        public DownloadTaskMessageReportedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
