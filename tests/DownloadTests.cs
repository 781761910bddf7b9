/*
 * End-to-end tests of the http and https handlers against loopback servers from Host.cs. Each test
 * builds its servers and a Host, runs downloads to their end and checks status, saved file,
 * content type, recorded events, errors and counters. The tests run one at a time under the
 * assembly attribute, because every Host overwrites the static CompContainer.Current.
 */
namespace SAP.VE.FileTransfer.HttpHandler.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Xunit;

    public class DownloadTests
    {
        /// <summary>
        /// A short ASCII body shared by the tests whose replies only need to be small.
        /// </summary>
        private static readonly byte[] _Text = Encoding.ASCII.GetBytes("plain text body");

        [Fact]
        public void HttpDownloadSavesTheBodyAndReportsItsProgress()
        {
            // A fixed seed makes every run send the same 300000 bytes, and the byte-for-byte
            // comparison then proves the file was saved exactly.
            var body = new byte[300000];
            new Random(1).NextBytes(body);
            // The first server sends a Content-Length and its own content type. The chunked one
            // sends no length, because Reply skips ContentLength64 when SendChunked is set.
            using (var server = new LocalServer(c => LocalServer.Reply(c, body, "application/x-test")))
            using (var chunked = new LocalServer(c => { c.Response.SendChunked = true; LocalServer.Reply(c, body); }))
            using (var host = new Host())
            {
                // No Content-Disposition is sent, so the name comes from the last URI segment,
                // data.bin.
                var run = host.Download(server.Url + "files/data.bin");

                Assert.Equal(DownloadTaskStatus.Finished, run.Task.Status);
                Assert.Equal(Path.Combine(host.Folder, "data.bin"), run.Task.LocalFullPath);
                Assert.Equal(body, File.ReadAllBytes(run.Task.LocalFullPath));
                Assert.Equal("application/x-test", run.Task.ContentType);
                // Only new statuses are recorded, so NotStarted never appears and these three must
                // come in exactly this order.
                Assert.Equal(new[] { DownloadTaskStatus.InQueue, DownloadTaskStatus.InProgress, DownloadTaskStatus.Finished }, run.Statuses.ToArray());
                // Progress must open with a report at 0 bytes and 0% and close at 100% with every
                // byte counted.
                Assert.Equal(0, run.Progress.First().BytesRead);
                Assert.Equal(0, run.Progress.First().Percentage);
                Assert.Equal(100, run.Progress.Last().Percentage);
                Assert.Equal(body.Length, run.Progress.Last().BytesRead);
                Assert.Equal(body.Length, run.Counters.ContentSize);

                run = host.Download(chunked.Url + "files/unsized.bin");

                Assert.Equal(DownloadTaskStatus.Finished, run.Task.Status);
                // Without a length, Percentage stays -1 as the event contract says, while
                // BytesRead still reaches the full 300000.
                Assert.Equal(-1, run.Progress.Last().Percentage);
                Assert.Equal(body.Length, run.Progress.Last().BytesRead);
            }
        }

        [Fact]
        public void FileNamesComeFromTheHeaderTheUriOrTheHost()
        {
            using (var server = new LocalServer(c =>
            {
                // Only /attachment sends Content-Disposition, and its file name carries a folder
                // part.
                if (c.Request.Url.AbsolutePath == "/attachment")
                    c.Response.AddHeader("Content-Disposition", "attachment; filename=\"dir/report.txt\"");
                LocalServer.Reply(c, _Text, "text/plain");
            }))
            using (var host = new Host())
            {
                // The folder part of the header's name is dropped, leaving report.txt in the
                // task's folder.
                Assert.Equal(Path.Combine(host.Folder, "report.txt"), host.Download(server.Url + "attachment").Task.LocalFullPath);
                // The root URL has no file segment, so the name is built from the host plus
                // ".tmp".
                Assert.Equal(Path.Combine(host.Folder, "127.0.0.1.tmp"), host.Download(server.Url).Task.LocalFullPath);
                // A second download of report.txt does not overwrite the first; "[1]" is put
                // before the extension.
                Assert.Equal(Path.Combine(host.Folder, "report[1].txt"), host.Download(server.Url + "attachment").Task.LocalFullPath);
                // A file name of 300 'n' characters plus ".txt" must end the task in Error instead
                // of saving a file.
                Assert.Equal(DownloadTaskStatus.Error, host.Download(server.Url + new string('n', 300) + ".txt").Task.Status);
            }
        }

        [Fact]
        public void ContentTypeWithoutAHeaderComesFromTheExtension()
        {
            // No content type is passed to Reply, so the handler must take the type from the URI's
            // extension.
            using (var server = new LocalServer(c => LocalServer.Reply(c, _Text)))
            using (var host = new Host())
            {
                Assert.Equal("application/pdf", host.Download(server.Url + "manual.pdf").Task.ContentType);
                Assert.Equal("application/octet-stream", host.Download(server.Url + "noextension").Task.ContentType);
            }
        }

        [Fact]
        public void RedirectsFollowTheRules()
        {
            using (var other = new LocalServer(c => LocalServer.Reply(c, _Text, "text/plain"), "127.0.0.2"))
            using (var server = new LocalServer(c =>
            {
                switch (c.Request.Url.AbsolutePath)
                {
                    // /start gives a relative Location, /loop redirects to itself, and /away
                    // points to the other host.
                    case "/start": LocalServer.Redirect(c, "/files/target.txt"); break;
                    case "/loop": LocalServer.Redirect(c, "/loop"); break;
                    case "/away": LocalServer.Redirect(c, other.Url + "away.txt"); break;
                    default: LocalServer.Reply(c, _Text, "text/plain"); break;
                }
            }))
            using (var host = new Host())
            {
                // The query is not part of the saved name, which comes from the redirect target.
                // Exactly one message reports the redirect.
                var run = host.Download(server.Url + "start?from=here");
                Assert.Equal(DownloadTaskStatus.Finished, run.Task.Status);
                Assert.Equal(Path.Combine(host.Folder, "target.txt"), run.Task.LocalFullPath);
                Assert.Equal(_Text, File.ReadAllBytes(run.Task.LocalFullPath));
                Assert.Equal(string.Format("URL '{0}start?from=here' redirected to '{0}files/target.txt'.", server.Url), run.Messages.Single());
                Assert.Equal(1, run.Counters.RedirectionCount);

                // /loop never ends, so the task fails once the limit of 5 set by Host is passed.
                run = host.Download(server.Url + "loop");
                Assert.Equal(DownloadTaskStatus.Error, run.Task.Status);
                Assert.Equal("Exceeded max redirection count.", run.Task.Error.Message);

                run = host.Download(server.Url + "away");
                Assert.Equal(DownloadTaskStatus.Error, run.Task.Status);
                Assert.Contains("redirected to untrusted domain", run.Task.Error.Message);

                // Context is the instance exported into the container, so changing it here changes
                // how the next task is checked.
                host.Context.AllowAnyUrlRedirection = true;
                Assert.Equal(DownloadTaskStatus.Finished, host.Download(server.Url + "away").Task.Status);

                // With a limit of 0, any redirect fails, and with a message different from the one
                // for passing a limit.
                host.Settings.MaxDownloadRedirectionCount = 0;
                run = host.Download(server.Url + "start");
                Assert.Equal(DownloadTaskStatus.Error, run.Task.Status);
                Assert.Equal("Redirections are prohibited.", run.Task.Error.Message);
            }
        }

        [Fact]
        public void FailuresEndInError()
        {
            using (var server = new LocalServer(c =>
            {
                // No body is written. /empty gets 204, and any other path gets 404 with a custom
                // description.
                c.Response.StatusCode = c.Request.Url.AbsolutePath == "/empty" ? 204 : 404;
                c.Response.StatusDescription = c.Response.StatusCode == 204 ? "No Content" : "Nothing Here";
            }))
            using (var host = new Host())
            {
                var run = host.Download(server.Url + "empty");
                Assert.Equal(DownloadTaskStatus.Error, run.Task.Status);
                // Error.Code carries the HTTP status itself.
                Assert.Equal(204, run.Task.Error.Code);

                run = host.Download(server.Url + "missing.txt");
                Assert.Equal(DownloadTaskStatus.Error, run.Task.Status);
                // The message must hold both the status code and the server's description.
                Assert.Contains("(404) Nothing Here", run.Task.Error.Message);

                // The URL cannot be parsed, so the task must fail before any request is sent.
                run = host.Download("http://[malformed/");
                Assert.Equal(DownloadTaskStatus.Error, run.Task.Status);
                Assert.StartsWith("Invalid URL", run.Task.Error.Message);
            }
        }

        [Fact]
        public void HttpsDownloadSavesTheBody()
        {
            using (var server = new LocalTlsServer(_Text))
            using (var host = new Host())
            {
                // The "https" argument picks the handler registered for that scheme. The
                // certificate is accepted through the callback LocalTlsServer installs.
                var run = host.Download(server.Url + "secure.txt", "https");

                Assert.Equal(DownloadTaskStatus.Finished, run.Task.Status);
                Assert.Equal(_Text, File.ReadAllBytes(run.Task.LocalFullPath));
            }
        }

        [Fact]
        public void RunningTaskCanBeWaitedForButNotStartedTwiceNorCounted()
        {
            // received tells the test the request has arrived, and release holds the reply back,
            // so the task stays in progress as long as the test needs.
            var received = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            using (var server = new LocalServer(c => { received.Set(); release.WaitOne(); LocalServer.Reply(c, _Text); }))
            using (var host = new Host())
            {
                try
                {
                    var run = host.Create(server.Url + "held.txt");
                    // Waiting on a task that was never started throws instead of returning.
                    Assert.Throws<InvalidOperationException>(() => run.Task.Wait(0));
                    run.Task.Start(null);
                    Assert.True(received.WaitOne(10000));

                    // While the reply is held, a 100 ms wait must time out and return false.
                    Assert.False(run.Task.Wait(100));
                    // Counters cannot be read while the task runs; the getter throws a
                    // COMException with this error code.
                    Assert.Equal(1 /* S_FALSE */, Assert.Throws<COMException>(() => run.Counters).ErrorCode);
                    // A task cannot be started a second time.
                    Assert.Throws<InvalidOperationException>(() => run.Task.Start(null));

                    release.Set();
                    Assert.True(run.Task.Wait(10000));
                    Assert.Equal(DownloadTaskStatus.Finished, run.Task.Status);
                    Assert.Equal(_Text.Length, run.Counters.ContentSize);
                }
                finally
                {
                    // Releasing again in finally keeps the server thread from blocking forever if
                    // an assertion failed. Setting an event twice does no harm.
                    release.Set();
                }
            }
        }

        [Fact]
        public void CancelEndsTheTaskWhileTheServerHoldsTheResponse()
        {
            var received = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            var replied = new ManualResetEvent(false);
            using (var server = new LocalServer(c => { received.Set(); release.WaitOne(); LocalServer.Reply(c, _Text); replied.Set(); }))
            using (var host = new Host())
            {
                try
                {
                    var run = host.Create(server.Url + "held.txt");
                    run.Task.Start(null);
                    Assert.True(received.WaitOne(10000));

                    // Cancel must end the task at once, even though the server has not answered,
                    // so a zero-timeout Wait already returns true.
                    run.Task.Cancel();
                    Assert.True(run.Task.Wait(0));
                    Assert.Equal(DownloadTaskStatus.Canceled, run.Task.Status);

                    // After the server finally replies, the half-second pause gives a late
                    // completion the chance to show up. Status must stay Canceled, and Finished
                    // must never be reported.
                    release.Set();
                    Assert.True(replied.WaitOne(10000));
                    Thread.Sleep(500);
                    Assert.Equal(DownloadTaskStatus.Canceled, run.Task.Status);
                    Assert.DoesNotContain(DownloadTaskStatus.Finished, run.Statuses);
                }
                finally
                {
                    release.Set();
                }
            }
        }
    }
}
