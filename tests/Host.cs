/*
 * Test fixtures. Host composes the plug-in as a host program would, over the framework and plug-in
 * assemblies, with its own context and settings exported so tests can change them between
 * downloads. Recorder collects a task's events. LocalServer and LocalTlsServer serve HTTP and
 * HTTPS on loopback ports chosen by the system. A test creates its servers and then a Host, and
 * the using blocks dispose them in reverse order.
 */
namespace SAP.VE.FileTransfer.HttpHandler.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The host's part, as a host program joins the plug-in: a container over the plug-in's and
    /// the framework's assemblies, with a context and settings exported into it.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// These are the same objects exported into the container, so changing a field here changes
        /// how tasks created later behave.
        /// </summary>
        public readonly DownloadContext Context = new DownloadContext();
        public readonly Settings Settings = new Settings { MaxDownloadRedirectionCount = 5 };
        /// <summary>
        /// Each Host gets its own folder under the temp path. Host never creates it, so Dispose
        /// deletes it only if it exists.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "HttpHandler.Tests", Guid.NewGuid().ToString("N"));
        public readonly CompositionContainer Container;

        public Host()
        {
            // The framework assembly supplies its own exports, such as the work-item dispatcher,
            // and the plug-in is loaded by assembly name, so it must be resolvable from the test's
            // folder.
            Container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(IProtocolHandler).Assembly),
                new AssemblyCatalog(Assembly.Load("HttpHandler"))));
            Container.ComposeExportedValue<IDownloadContext>(Context);
            Container.ComposeExportedValue<ISettings>(Settings);
            // This overwrites a static value, so the last Host built is the one every task sees.
            CompContainer.Current = Container;
        }

        public IProtocolHandler Handler(string scheme)
        {
            // Single throws unless exactly one exported handler has this ProtocolName.
            return Container.GetExports<IProtocolHandler, IDictionary<string, object>>()
                .Single(e => (string)e.Metadata["ProtocolName"] == scheme).Value;
        }

        public Recorder Create(string uri, string scheme = "http")
        {
            return new Recorder(Handler(scheme).CreateDownloadTask(uri, Folder));
        }

        /// <summary>
        /// Starts the task without a group and allows it 30 seconds, so a hung download fails the
        /// assertion instead of hanging the test run.
        /// </summary>
        public Recorder Download(string uri, string scheme = "http")
        {
            var run = Create(uri, scheme);
            run.Task.Start(null);
            Assert.True(run.Task.Wait(30000), "the download did not end");
            return run;
        }

        public void Dispose()
        {
            // The container is disposed first, then the downloaded files are deleted recursively.
            Container.Dispose();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Records what a task reports, on whatever thread it reports it.
    /// </summary>
    internal sealed class Recorder
    {
        public readonly IDownloadTask Task;
        public readonly List<DownloadTaskStatus> Statuses = new List<DownloadTaskStatus>();
        public readonly List<DownloadTaskProgressChangedEventArgs> Progress = new List<DownloadTaskProgressChangedEventArgs>();
        public readonly List<string> Messages = new List<string>();

        public Recorder(IDownloadTask task)
        {
            Task = task;
            // The lock is needed because events can arrive on other threads while the test thread
            // later reads the lists.
            task.StatusChanged += (s, e) => { lock (this) Statuses.Add(e.NewStatus); };
            task.ProgressChanged += (s, e) => { lock (this) Progress.Add(e); };
            task.MessageReported += (s, e) => { lock (this) Messages.Add(e.Message); };
        }

        public DownloadTaskInstrumentationCounters Counters
        {
            // The value is read live from the task on each call, and the cast throws if the task
            // has no instrumentation.
            get { return ((IDownloadTaskInstrumentation)Task).Counters; }
        }
    }

    /// <summary>
    /// An HTTP server on a loopback address, answering each request on its own thread.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        public readonly string Url;
        private readonly HttpListener _listener = new HttpListener();

        public LocalServer(Action<HttpListenerContext> respond, string address = "127.0.0.1")
        {
            // The port comes from a short-lived probe on the same address, and the URL ends in "/"
            // as an HttpListener prefix must.
            Url = string.Format("http://{0}:{1}/", address, FreePort(address));
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                // The accept loop ends when GetContext throws, which happens once Dispose closes
                // the listener.
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    // Each request gets its own thread, so a reply a test is holding back does not
                    // block other requests. The response is closed after respond returns, and any
                    // exception is dropped.
                    new Thread(() =>
                    {
                        try { respond(context); context.Response.Close(); }
                        catch (Exception) { }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static void Reply(HttpListenerContext context, byte[] body, string contentType = null)
        {
            if (contentType != null)
                context.Response.ContentType = contentType;
            // A chunked response must not get a length. Otherwise ContentLength64 is set before
            // the first write, since headers go out with it.
            if (!context.Response.SendChunked)
                context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Only the status and Location are set, with no body; the response is closed by the
        /// request thread after this returns.
        /// </summary>
        public static void Redirect(HttpListenerContext context, string location)
        {
            context.Response.StatusCode = 302;
            context.Response.AddHeader("Location", location);
        }

        private static int FreePort(string address)
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // for the listener to take.
            var probe = new TcpListener(IPAddress.Parse(address), 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which stops the accept
            // loop.
            _listener.Close();
        }
    }

    /// <summary>
    /// An HTTPS server on 127.0.0.1 with a certificate made for it; it answers every request with
    /// the same body. The client trusts that one certificate while the server lives.
    /// </summary>
    internal sealed class LocalTlsServer : IDisposable
    {
        public readonly string Url;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _certificate = MakeCertificate();

        public LocalTlsServer(byte[] body)
        {
            // This callback is process-wide. Until Dispose resets it, any HTTPS certificate whose
            // hash matches this server's is accepted and all others are refused.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => certificate.GetCertHashString() == _certificate.GetCertHashString();
            _listener.Start();
            // The port is known only after Start, because the listener was bound to port 0.
            Url = string.Format("https://127.0.0.1:{0}/", ((IPEndPoint)_listener.LocalEndpoint).Port);
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var client = _listener.AcceptTcpClient())
                        using (var tls = new SslStream(client.GetStream()))
                        {
                            // The server offers TLS 1.2 only, asks for no client certificate and
                            // skips revocation checks.
                            tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                            var request = new StringBuilder();
                            // Bytes are read one at a time until the blank line that ends the
                            // headers. Any request body is never read.
                            while (!request.ToString().EndsWith("\r\n\r\n"))
                                request.Append((char)tls.ReadByte());
                            // The same 200 reply is sent for every path, and Connection: close
                            // matches the connection being disposed after one request.
                            var head = Encoding.ASCII.GetBytes(string.Format(
                                "HTTP/1.1 200 OK\r\nContent-Type: application/x-test\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n",
                                body.Length));
                            tls.Write(head, 0, head.Length);
                            tls.Write(body, 0, body.Length);
                        }
                    }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        private static X509Certificate2 MakeCertificate()
        {
            string folder = Path.Combine(Path.GetTempPath(), "HttpHandler.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                OpenSsl(folder, "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout key.pem -out cert.pem");
                // Mono reads PKCS#12 only in its legacy form.
                OpenSsl(folder, "pkcs12 -export -legacy -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test");
                // The certificate and key are loaded into memory, which lets the finally block
                // delete the folder with the files.
                return new X509Certificate2(Path.Combine(folder, "cert.pfx"), "test");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void OpenSsl(string folder, string arguments)
        {
            // Standard error is redirected so a failing command's output can be put in the
            // exception.
            var start = new ProcessStartInfo("openssl", arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Reading all of standard error before WaitForExit keeps the child from blocking
                // on a full pipe.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("openssl " + arguments + " failed: " + errors);
            }
        }

        public void Dispose()
        {
            // The process-wide callback is cleared first, then Stop makes AcceptTcpClient throw,
            // which ends the accept loop.
            ServicePointManager.ServerCertificateValidationCallback = null;
            _listener.Stop();
        }
    }
}
