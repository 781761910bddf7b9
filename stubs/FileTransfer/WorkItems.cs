// Stand-in for the host's file-transfer framework: the work-item dispatcher that runs queued
// tasks, and the holder of the host's composition container.
namespace SAP.VE.FileTransfer
{
    using System;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Threading;

    public interface IWorkItem
    {
        string Name { get; }
        bool IsCancelled { get; }
        void Run();
    }

    public interface IWorkItemDispatcher
    {
        void EnqueueWorkItem(IWorkItem workItem);
    }

    /// <summary>
    /// Runs each item on a thread-pool thread. An item cancelled while it waited is skipped, and an
    /// exception that escapes Run is logged, not rethrown.
    /// </summary>
    [Export(typeof(IWorkItemDispatcher))]
    public class WorkItemDispatcher : IWorkItemDispatcher
    {
        private static readonly string _ThisClassName = typeof(WorkItemDispatcher).Name;

        public void EnqueueWorkItem(IWorkItem workItem)
        {
            ThreadPool.QueueUserWorkItem(state => Execute(workItem));
        }

        private static void Execute(IWorkItem workItem)
        {
            if (workItem.IsCancelled)
            {
                Logger.Write(LogSeverity.Verbose, _ThisClassName,
                    string.Format("Skipped cancelled work item '{0}'.", workItem.Name));
                return;
            }
            try
            {
                workItem.Run();
            }
            catch (Exception e)
            {
                Logger.Write(LogSeverity.Error, _ThisClassName,
                    string.Format("Work item '{0}' failed: {1}", workItem.Name, e.Message));
            }
        }
    }

    /// <summary>
    /// The host's composition container, set by the host before any task starts.
    /// </summary>
    public static class CompContainer
    {
        public static CompositionContainer Current { get; set; }
    }
}
