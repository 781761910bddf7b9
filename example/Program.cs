/*
 * Downloads each URI given on the command line into the folder given first, using whichever
 * protocol handler plug-in claims the URI's scheme. A MEF container is built over every assembly
 * in the program's base folder. A download context and settings are exported into it, and it is
 * published through CompContainer.Current before any task is created. Each accepted URI becomes a
 * task whose events are written to the console. All tasks are started before the first one is
 * waited on. The program then prints each task's outcome and counters.
 */
namespace SAP.VE.FileTransfer.Example
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// The host's part: loads the protocol handlers in this program's folder through MEF and
    /// downloads each URI given into the local folder.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // args[0] is the folder and at least one URI must follow, so fewer than two arguments
            // prints the usage and exits with 1.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example.exe <localFolder> <uri> [<uri>...]");
                return 1;
            }

            // A handler plug-in is found just by being copied next to the program, since every
            // assembly in that folder is scanned.
            var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory));
            // A new DownloadContext leaves AllowAnyUrlRedirection false, so its check only lets a
            // redirect stay on the same host.
            container.ComposeExportedValue<IDownloadContext>(new DownloadContext());
            container.ComposeExportedValue<ISettings>(new Settings { MaxDownloadRedirectionCount = 5 });
            CompContainer.Current = container;

            // Each export is lazy, so a handler object is built the first time its Value is read.
            var handlers = container.GetExports<IProtocolHandler, IDictionary<string, object>>().ToList();
            var tasks = new List<IDownloadTask>();
            bool allTaken = true;
            foreach (string uri in args.Skip(1))
            {
                Uri parsed;
                var handler = Uri.TryCreate(uri, UriKind.Absolute, out parsed)
                    ? handlers.FirstOrDefault(h => (string)h.Metadata["ProtocolName"] == parsed.Scheme)
                    : null;
                if (handler == null)
                {
                    Console.WriteLine("{0}: no protocol handler takes this URI; skipped.", uri);
                    // Skipping one URI still lets the others download, but it forces exit code 1.
                    allTaken = false;
                    continue;
                }

                var task = handler.Value.CreateDownloadTask(uri, args[0]);
                // Each handler captures its own uri so every console line names its download.
                // Lines from several tasks can interleave.
                task.StatusChanged += (s, e) => Console.WriteLine("{0}: {1} -> {2}", uri, e.OldStatus, e.NewStatus);
                task.ProgressChanged += (s, e) => Console.WriteLine("{0}: {1}% {2} of {3} bytes, {4} B/s",
                    uri, e.Percentage, e.BytesRead, e.ContentLength, e.Speed);
                task.MessageReported += (s, e) => Console.WriteLine("{0}: {1}", uri, e.Message);
                tasks.Add(task);
            }

            // Starting every task before the first Wait means a slow download does not hold back
            // the start of the others.
            foreach (var task in tasks)
                task.Start(null);
            foreach (var task in tasks)
                task.Wait(Timeout.Infinite);

            foreach (var task in tasks)
            {
                Console.WriteLine();
                Console.WriteLine(task.Uri);
                Console.WriteLine("  Status:       {0}", task.Status);
                Console.WriteLine("  File:         {0}", task.LocalFullPath);
                Console.WriteLine("  Content type: {0}", task.ContentType);
                if (task.Error != null)
                    Console.WriteLine("  Error:        {0} (code {1})", task.Error.Message, task.Error.Code);
                // Counters are printed only for tasks that also implement the instrumentation
                // interface.
                var instrumentation = task as IDownloadTaskInstrumentation;
                if (instrumentation != null)
                {
                    var counters = instrumentation.Counters;
                    Console.WriteLine("  Counters:     {0} ms in all, {1} ms in queue, {2} ms in progress, {3} ms response, " +
                        "{4} ms download, {5} B/s, {6} bytes, {7} redirections",
                        counters.TotalDuration, counters.InQueueDuration, counters.InProgressDuration,
                        counters.ResponseDuration, counters.DownloadDuration, counters.AverageDownloadSpeed,
                        counters.ContentSize, counters.RedirectionCount);
                }
            }
            // && binds before ?:, so the result is 0 only when no URI was skipped and every task
            // ended Finished. For example, one skipped URI with two finished tasks gives 1.
            return allTaken && tasks.All(t => t.Status == DownloadTaskStatus.Finished) ? 0 : 1;
        }
    }
}
