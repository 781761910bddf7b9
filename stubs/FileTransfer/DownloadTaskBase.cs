// Stand-in for the host's file-transfer framework: the base class of every download task. It
// raises the task's events and holds the rules of its status.
namespace SAP.VE.FileTransfer
{
    using System;

    public abstract class DownloadTaskBase
    {
        public event EventHandler<DownloadTaskStatusChangedEventArgs> StatusChanged;
        public event EventHandler<DownloadTaskProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<DownloadTaskMessageReportedEventArgs> MessageReported;

        protected abstract string Name { get; }

        protected void AddToGroup(IDownloadTaskGroup group)
        {
            group.AddTask((IDownloadTask)this);
        }

        /// <summary>
        /// A status only moves forward: NotStarted, InQueue, InProgress, then Finished or Error.
        /// Canceled can follow any status that has not ended. Any other move throws.
        /// </summary>
        protected void CheckStatusTransition(DownloadTaskStatus from, DownloadTaskStatus to)
        {
            bool allowed;
            switch (to)
            {
                case DownloadTaskStatus.InQueue:
                    allowed = from == DownloadTaskStatus.NotStarted;
                    break;
                case DownloadTaskStatus.InProgress:
                    allowed = from == DownloadTaskStatus.InQueue;
                    break;
                case DownloadTaskStatus.Finished:
                case DownloadTaskStatus.Error:
                    allowed = from == DownloadTaskStatus.InProgress;
                    break;
                case DownloadTaskStatus.Canceled:
                    allowed = from == DownloadTaskStatus.NotStarted || from == DownloadTaskStatus.InQueue ||
                              from == DownloadTaskStatus.InProgress;
                    break;
                default:
                    allowed = false;
                    break;
            }
            if (!allowed)
                throw new InvalidOperationException(
                    string.Format("Task '{0}' cannot move from status {1} to {2}.", Name, from, to));
        }

        protected void FireStatusChanged(DownloadTaskStatus oldStatus, DownloadTaskStatus newStatus)
        {
            var handler = StatusChanged;
            if (handler != null)
                handler(this, new DownloadTaskStatusChangedEventArgs(oldStatus, newStatus));
        }

        protected void FireProgressChanged(int percentage, long bytesRead, long contentLength, long speed)
        {
            var handler = ProgressChanged;
            if (handler != null)
                handler(this, new DownloadTaskProgressChangedEventArgs(percentage, bytesRead, contentLength, speed));
        }

        protected void FireMessageReported(string message)
        {
            var handler = MessageReported;
            if (handler != null)
                handler(this, new DownloadTaskMessageReportedEventArgs(message));
        }
    }
}
