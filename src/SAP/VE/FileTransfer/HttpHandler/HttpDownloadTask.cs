/*
 * Downloads one HTTP or HTTPS resource into a local folder as a queued work item, and tracks its
 * status, progress and timing. Start puts the task in the queue, optionally in a group, and hands
 * it to the work item dispatcher, which later calls Run. Run follows redirects by hand under the
 * context's redirection policy, opens a new file named from Content-Disposition or the final URL,
 * and copies the body while raising progress events no more often than every 250 ms. Every status
 * change goes through one locked setter that starts and stops the stopwatches and copies their
 * times into the counters on a terminal status. Wait blocks on an event that Cancel and the end of
 * Run both set.
 */
namespace SAP.VE.FileTransfer.HttpHandler
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Cache;
    using System.Net.Mime;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using Microsoft.Win32;

    internal class HttpDownloadTask : DownloadTaskBase, IDownloadTask, IDownloadTaskInstrumentation, IWorkItem
    {
        private static readonly string _ThisClassName = typeof(HttpDownloadTask).Name;

        /// <summary>
        /// Minimum time between periodic progress reports in the copy loop; a read that comes
        /// sooner only writes to the file.
        /// </summary>
        private const long _DownloadReportInterval = 250; // milliseconds
        private readonly IDownloadContext _context;
        private readonly ISettings _settings;
        private readonly string _uri;

        /// <summary>
        /// Set by Cancel and by Run's finally block and never reset, so once it is set every later
        /// Wait returns true at once.
        /// </summary>
        private readonly ManualResetEvent _finished = new ManualResetEvent(false);
        /// <summary>
        /// Total runs from InQueue to a terminal status, queue and progress time only while in
        /// their own status, response time adds up every request hop, and download time covers the
        /// body copy.
        /// </summary>
        private readonly Stopwatch _totalDurationStopwatch = new Stopwatch();
        private readonly Stopwatch _inQueueDurationStopwatch = new Stopwatch();
        private readonly Stopwatch _inProgressDurationStopwatch = new Stopwatch();
        private readonly Stopwatch _responseDurationStopwatch = new Stopwatch();
        private readonly Stopwatch _downloadDurationStopwatch = new Stopwatch();

        /// <summary>
        /// Guards _status and the stopwatch starts and stops done in the Status setter; Wait also
        /// takes it.
        /// </summary>
        private readonly object _statusLock = new object();
        private DownloadTaskStatus _status = DownloadTaskStatus.NotStarted;
        /// <summary>
        /// Filled in stages: the redirection count during the request, size and average speed after
        /// the copy, and durations when a terminal status is set.
        /// </summary>
        private DownloadTaskInstrumentationCounters _counters;

        /// <summary>
        /// Written through the out parameter of CreateFileStream inside Run.
        /// </summary>
        private string _contentType = string.Empty;

        private readonly object _startLock = new object();

        public HttpDownloadTask(IDownloadContext context, ISettings settings, string uri, string localFolder)
        {
            _context = context;
            _settings = settings;
            _uri = uri;
            // Holds the target folder until Run replaces it with the full path of the file it
            // actually created.
            LocalFullPath = localFolder;
        }

        public DownloadTaskStatus Status
        {
            get
            {
                lock (_statusLock)
                {
                    return _status;
                }
            }
            private set
            {
                // The flags are worked out under the lock but acted on after it, so counter
                // updates and StatusChanged handlers run without holding _statusLock.
                bool updateCounters = false;
                bool fireStatusChanged = false;
                DownloadTaskStatus oldStatus = DownloadTaskStatus.NotStarted;

                lock (_statusLock)
                {
                    if (_status != value)
                    {
                        // Called before any field changes, so if it throws, the status and the
                        // stopwatches stay as they were.
                        CheckStatusTransition(_status, value);
                        fireStatusChanged = true;
                        oldStatus = _status;
                        _status = value;
                        // Stops the stopwatch of the status being left, then starts the one for
                        // the new status, so InQueue to InProgress hands timing from one stopwatch
                        // to the other.
                        switch (oldStatus)
                        {
                            case DownloadTaskStatus.InQueue:
                                _inQueueDurationStopwatch.Stop();
                                break;
                            case DownloadTaskStatus.InProgress:
                                _inProgressDurationStopwatch.Stop();
                                break;
                        }
                        switch (value)
                        {
                            case DownloadTaskStatus.InQueue:
                                _totalDurationStopwatch.Start();
                                _inQueueDurationStopwatch.Start();
                                break;
                            case DownloadTaskStatus.InProgress:
                                _inProgressDurationStopwatch.Start();
                                break;
                            case DownloadTaskStatus.Finished:
                            case DownloadTaskStatus.Canceled:
                            case DownloadTaskStatus.Error:
                                // Only a cancel can come while a request or the copy is still
                                // running; on Finished or Error the finally blocks around
                                // GetResponse and the copy have already stopped these two
                                // stopwatches.
                                if (value == DownloadTaskStatus.Canceled)
                                {
                                    _responseDurationStopwatch.Stop();
                                    _downloadDurationStopwatch.Stop();
                                }
                                _totalDurationStopwatch.Stop();
                                updateCounters = true;
                                break;
                        }
                    }
                }

                // Runs once per terminal status, after the lock is released.
                if (updateCounters)
                    UpdateCounters();

                if (fireStatusChanged)
                    FireStatusChanged(oldStatus, value);
            }
        }

        public IDownloadTaskError Error { get; private set; }

        public string Uri { get { return _uri; } }

        protected override string Name { get { return _uri; } }

        public string LocalFullPath { get; private set; }

        public string ContentType { get { return _contentType; } }

        public void Start(IDownloadTaskGroup group)
        {
            // Holding _startLock across the check and the assignment stops two concurrent Start
            // calls from both seeing NotStarted.
            lock (_startLock)
            {
                if (this.Status != DownloadTaskStatus.NotStarted)
                    throw new InvalidOperationException(
                        string.Format("Cannot start task '{0}'. The task has already started or finished.", Name));

                if (group != null)
                    AddToGroup(group);
                // must set status after setting the download task group
                // so that the task's status doesn't get overwritten by the group
                Status = DownloadTaskStatus.InQueue;
            }
            // Enqueued after the lock is released; the dispatcher later calls IWorkItem.Run, and
            // the existing check makes a second Start throw instead of enqueuing twice.
            CompContainer.Current.GetExportedValue<IWorkItemDispatcher>().EnqueueWorkItem(this);
        }

        public void Cancel()
        {
            // Does not stop Run directly: the copy loop sees the Canceled status after its next
            // read and returns.
            Status = DownloadTaskStatus.Canceled;
            _finished.Set();
        }

        /// <summary>
        /// Returns true if the end event is set within timeout milliseconds, false otherwise; a
        /// timeout of -1 waits without limit.
        /// </summary>
        public bool Wait(int timeout)
        {
            // The Status getter takes the same lock again, which is allowed because Monitor locks
            // are reentrant on one thread.
            lock (_statusLock)
            {
                if (Status == DownloadTaskStatus.NotStarted)
                    throw new InvalidOperationException(
                        string.Format("Cannot wait for task completion. Task '{0}' has not started.", Name));
            }
            return _finished.WaitOne(timeout);
        }

        #region IDownloadTaskInstrumentation Members

        DownloadTaskInstrumentationCounters IDownloadTaskInstrumentation.Counters
        {
            // Counters are only final in a terminal status. In any other status this raises a
            // COMException with the S_FALSE HRESULT instead of returning partial values.
            get
            {
                switch (Status)
                {
                    case DownloadTaskStatus.Finished:
                    case DownloadTaskStatus.Canceled:
                    case DownloadTaskStatus.Error:
                        // these statuses are valid
                        break;
                    default:
                        throw new COMException("The task has not ended.", Win32.S_FALSE);
                }
                return _counters;
            }
        }

        #endregion

        #region IWorkItem Members

        string IWorkItem.Name { get { return Name; } }

        /// <summary>
        /// Lets the dispatcher see a cancel that was made after the task was enqueued.
        /// </summary>
        bool IWorkItem.IsCancelled { get { return Status == DownloadTaskStatus.Canceled; } }

        /// <summary>
        /// Runs the whole download on the dispatcher's thread, ending in Finished, Canceled or
        /// Error, and always sets the end event.
        /// </summary>
        void IWorkItem.Run()
        {
            try
            {
                // If Cancel won before Run started, CheckStatusTransition decides whether this
                // transition is still allowed.
                Status = DownloadTaskStatus.InProgress;
                Logger.Write(LogSeverity.Info, _ThisClassName, string.Format("Downloading '{0}'...", _uri));

                // Both the response and the file are disposed when the block ends, including after
                // the early return on cancel.
                using (var webResponse = GetResponseWithRules(_uri, _settings.MaxDownloadRedirectionCount))
                using (var fileStream = CreateFileStream(LocalFullPath, webResponse, out _contentType))
                {
                    // The created name may carry a counter, such as "a[1].zip", so the real path
                    // replaces the folder here.
                    LocalFullPath = fileStream.Name;

                    var responseStream = webResponse.GetResponseStream();

                    // ContentLength is -1 when the server sends no length; the trace then shows
                    // "unknown" and progress events carry -1 as the percentage.
                    long contentLength = webResponse.ContentLength;

                    Tracer.Write(LogSeverity.Verbose, _ThisClassName,
                        string.Format(
                            ">>STARTED - Downloading from '{0}' - Total size {1} bytes - Saving to '{2}'..."
                            , _uri, contentLength < 0 ? "unknown" : contentLength.ToString(CultureInfo.InvariantCulture), LocalFullPath));

                    // read from web, write to file

                    long totalRead = 0;
                    long totalReadAtLastReport = 0;
                    // 64 << 10 is 65,536 bytes per read.
                    var buffer = new byte[64 << 10 /* 64 KB*/];
                    var reportStopwatch = new Stopwatch();
                    long downloadSpeed = 0;

                    FireProgressChanged(0, 0, contentLength, 0); // so that 0% is reported even if stream cannot be fetched

                    reportStopwatch.Start();
                    _downloadDurationStopwatch.Start();
                    try
                    {
                        if (responseStream != null)
                        {
                            int bytesRead;
                            while((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked after each read. Returning here skips the Finished
                                // assignment, so the status stays Canceled, while the finally
                                // below still records size and speed and the partly written file
                                // stays on disk.
                                if (Status == DownloadTaskStatus.Canceled)
                                    return;

                                fileStream.Write(buffer, 0, bytesRead);
                                totalRead += bytesRead;

                                long reportMilliseconds = reportStopwatch.ElapsedMilliseconds;
                                // For example, reads that finish 100 ms and 200 ms after the last
                                // report are written without a report; the first read at 250 ms or
                                // later triggers one.
                                if (reportMilliseconds < _DownloadReportInterval)
                                    continue;

                                Tracer.Write(
                                    LogSeverity.Verbose, _ThisClassName, 
                                    string.Format(">>PROGRESS - Content Length {0}B Total Read {1}B Percentage {2}%", 
                                    contentLength, totalRead, (int)((totalRead * 100)/contentLength)));

                                // Speed since the last report in bytes per second: 1,000,000 bytes
                                // over 500 ms gives 1,000,000 × 1000 / 500 = 2,000,000.
                                downloadSpeed = (totalRead - totalReadAtLastReport) * 1000 / reportMilliseconds;
                                // The percentage is computed in floating point: 3,000,000 of
                                // 12,000,000 bytes gives 25.
                                FireProgressChanged(
                                    contentLength < 0 ? -1 : (int)((totalRead * 100.0) / contentLength),
                                    totalRead,
                                    contentLength,
                                    downloadSpeed
                                );
                                totalReadAtLastReport = totalRead;
                                // Restarts the interval, so each report measures only the bytes
                                // read since the previous one.
                                reportStopwatch.Reset();
                                reportStopwatch.Start();
                            }
                        }
                    }
                    finally
                    {
                        // Runs after normal completion, after the cancel return, and after a read
                        // or write exception, so the counters always get the byte count.
                        _downloadDurationStopwatch.Stop();

                        long durationMilliseconds = _downloadDurationStopwatch.ElapsedMilliseconds;

                        // Leaves the average speed unset when the copy took under one millisecond,
                        // instead of dividing by zero.
                        if (durationMilliseconds != 0)
                            _counters.AverageDownloadSpeed = totalRead * 1000 / durationMilliseconds;

                        _counters.ContentSize = totalRead;
                    }
                    // Reached only when the loop ends by itself. It reports the bytes read since
                    // the last periodic report, so listeners see the final total, for example 100
                    // when the length was known and fully read.
                    if (totalRead != totalReadAtLastReport)
                    {
                        reportStopwatch.Stop();
                        long reportMilliseconds = reportStopwatch.ElapsedMilliseconds;

                        // If no millisecond has passed since the last report, the previous speed
                        // is reported again.
                        if (reportMilliseconds != 0)
                            downloadSpeed = (totalRead - totalReadAtLastReport) * 1000 / reportMilliseconds;

                        FireProgressChanged(
                            contentLength < 0 ? -1 : (int)((totalRead * 100.0) / contentLength),
                            totalRead,
                            contentLength,
                            downloadSpeed
                        );
                        totalReadAtLastReport = totalRead;
                    }
                }
                // END USING

                Status = DownloadTaskStatus.Finished;
            }
            catch (Exception e)
            {
                Logger.Write(LogSeverity.Error, _ThisClassName, string.Format("Failed to download '{0}': {1}", _uri, e.Message));

                // Keeps an error that was already set, such as the HttpDownloadTaskError with a
                // status code set in GetResponseWithRules, instead of replacing it with the bare
                // exception message.
                if (Error == null)
                    Error = new DownloadTaskError(e.Message);

                Status = DownloadTaskStatus.Error;
            }
            finally
            {
                // Set whatever the outcome, so Wait never blocks after Run has ended.
                _finished.Set();
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Sends requests with automatic redirects off and follows 300, 301, 302, 303 and 307
        /// itself, up to maxRedirections hops, checking each target against the context's policy.
        /// It returns the first 200 response, which the caller must dispose; every other outcome
        /// throws.
        /// </summary>
        private WebResponse GetResponseWithRules(string originalUri, int maxRedirections)
        {
            // try to create an uri
            Uri uri;
            string errorMessage;
            // The first URL has no base to resolve against, so it must be an absolute http or
            // https URL.
            if (!TryMakeUrl(originalUri, null, out uri, out errorMessage))
            {
                throw new ArgumentException(errorMessage);
            }

            // send request against the server until the final response is received
            X509Certificate[] availableClientCertificates = null;

            HttpWebResponse httpWebResponse;
            // Client certificates are loaded only on the first HTTPS hop and the same array is
            // reused on later hops, because the store lookup validates each certificate and can be
            // slow.
            while (true)
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                // Redirects are handled here so each hop can be counted and checked against the
                // policy before it is followed.
                httpWebRequest.AllowAutoRedirect = false;
                if (uri.Scheme == System.Uri.UriSchemeHttps)
                {
                    httpWebRequest.ClientCertificates.AddRange(availableClientCertificates ?? 
                        (availableClientCertificates = GetAvailableClientCertificates()));
                }
                // Each hop goes to the server instead of being answered from a local cache.
                httpWebRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);

                // Started and stopped on every hop, so it adds up the wait over all requests of
                // the chain.
                _responseDurationStopwatch.Start();
                try
                {
                    // With automatic redirects off, 3xx responses come back here as normal
                    // responses, while error statuses such as 404 raise WebException.
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException e)
                {
                    // Logs the status line and headers of the error response, then rethrows so Run
                    // records the failure.
                    var response = e.Response as HttpWebResponse;
                    if (response != null) // just produce some log information
                        Tracer.Write(LogSeverity.Infoex,
                            _ThisClassName,
                            string.Format("Response from '{0}':\nHTTP/{1} {2} {3}\n{4}",
                                uri,
                                response.ProtocolVersion,
                                (int)response.StatusCode,
                                response.StatusDescription,
                                response.Headers));
                    throw;
                }
                finally
                {
                    _responseDurationStopwatch.Stop();
                }
                Tracer.Write(LogSeverity.Infoex,
                    _ThisClassName,
                    string.Format("Response from '{0}':\nHTTP/{1} {2} {3}\n{4}",
                        uri,
                        httpWebResponse.ProtocolVersion,
                        (int)httpWebResponse.StatusCode,
                        httpWebResponse.StatusDescription,
                        httpWebResponse.Headers));

                // check status code
                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    // Only 200 ends the loop; this response is not disposed here because it is
                    // returned to the caller.
                    break;
                }
                // Closed when the switch is left, after StatusCode and the headers are read.
                using (httpWebResponse)
                switch (httpWebResponse.StatusCode)
                {
                    // Other success codes, such as 206, are not listed and fall through to the
                    // default case.
                    case HttpStatusCode.MultipleChoices: // treat all 3xx the same as MovedPermanently
                    case HttpStatusCode.MovedPermanently:
                    case HttpStatusCode.Found:
                    case HttpStatusCode.SeeOther:
                    // Each hop adds one to the count before the check: with maxRedirections 2, the
                    // third redirect makes the count 3 and throws; with 0, the first one throws.
                    case HttpStatusCode.TemporaryRedirect:
                        // increment redirections counter
                        if (++_counters.RedirectionCount > maxRedirections)
                            throw new ApplicationException((maxRedirections == 0) ?
                                "Redirections are prohibited."
                                : "Exceeded max redirection count.");

                        // Parse response and create a new request
                        string location = httpWebResponse.GetResponseHeader("Location");
                        // Location is resolved against the hop that returned it; TryMakeUrl also
                        // applies the same http or https and well-formed checks to the new URI.
                        var previousUri = uri;
                        if (!TryMakeUrl(location, previousUri, out uri, out errorMessage))
                            throw new ApplicationException(errorMessage);

                        // check domain name to prevent that the request is bounced to a malicious web server
                        if (!_context.AllowAnyUrlRedirection && // redirect security policy denied
                            !_context.IsAllowedUrlRedirection(previousUri.AbsoluteUri, uri.AbsoluteUri))
                            throw new ApplicationException(
                                string.Format("URL '{0}' redirected to untrusted domain '{1}'.",
                                    previousUri, uri.GetLeftPart(UriPartial.Authority)));

                        // errorMessage is reused to hold this notice, which is traced and sent to
                        // listeners.
                        errorMessage = string.Format("URL '{0}' redirected to '{1}'.", previousUri, uri);
                        Tracer.Write(LogSeverity.Info, _ThisClassName, errorMessage);
                        FireMessageReported(errorMessage);
                        // Leaving the switch disposes this response, and the loop sends the next
                        // request to the new URI.
                        break;
                    // 304, unlisted codes and other 2xx end the download: the error records the
                    // numeric code, and Run keeps it because its Error is no longer null.
                    case HttpStatusCode.NotModified:
                    case HttpStatusCode.Unused:
                    default:
                        errorMessage = string.Format("Cannot handle HTTP status code {0} {1}.",
                            (int)httpWebResponse.StatusCode,
                            httpWebResponse.StatusDescription);
                        // this should be recorded in DownloadTask because it has nothing
                        // to do with the target URI
                        Error = new HttpDownloadTaskError((int)httpWebResponse.StatusCode, errorMessage);
                        throw new ApplicationException(errorMessage);
                }
            }

            return httpWebResponse;
        }

        /// <summary>
        /// Creates the folder if needed, then opens a file that does not exist yet. Each name
        /// collision adds a counter before the extension: "a.zip" becomes "a[1].zip", then
        /// "a[2].zip". An IOException other than a name clash, such as a full disk, is rethrown.
        /// </summary>
        private static FileStream CreateFileStream(string folderPath, WebResponse webResponse, out string contentType)
        {
            // Does nothing if the folder already exists; the folder path itself is not validated
            // here.
            Directory.CreateDirectory(folderPath);

            // parse content-disposition header to get a more friendly filename
            // or try to extract filename from Uri
            string filename;
            GetFilenameAndContentType(webResponse, out filename, out contentType);

            long postfix = 0;
            string filePath;
            FileStream fileStream;
            while (true)
            {
                filePath = Path.Combine(folderPath,
                    postfix == 0 ? filename :
                    Path.GetFileNameWithoutExtension(filename) + '[' + postfix + ']' + Path.GetExtension(filename));

                try
                {
                    // CreateNew fails if the file exists, so an existing file is never
                    // overwritten; FileShare.Read lets other readers open it during the download.
                    fileStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                }
                catch (IOException)
                {
                    if (!File.Exists(filePath)) // not a name clash
                        throw;
                    // Stops before the counter would overflow; the check runs before the
                    // increment.
                    if (postfix == long.MaxValue)
                        throw new ApplicationException(
                            string.Format("Cannot create unique name for file '{0}' in folder '{1}'.",
                                filename, folderPath));
                    ++postfix; // really unlikely to happen :)
                    continue;
                }
                break;
            }
            return fileStream;
        }

        /// <summary>
        /// Gathers valid certificates from the personal store of the current user and then of the
        /// local machine, without duplicates, to offer for TLS client authentication.
        /// </summary>
        private static X509Certificate[] GetAvailableClientCertificates()
        {
            StoreLocation[] locations = { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
            var certificates = new List<X509Certificate>();
            foreach (var store in locations.Select(location => new X509Store(StoreName.My, location)))
            {
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    // for now this is the only way to see if a certificate has a private key
                    X509Certificate2Collection collection = 
                        store.Certificates.Find(
                            X509FindType.FindByKeyUsage,
                            X509KeyUsageFlags.None,
                            true // validOnly - very time consuming because may access internet to check revocation status 
                        );
                    // Contains uses X509Certificate equality, which compares issuer and serial
                    // number, so the same certificate in both stores is added once.
                    foreach (var certificate in collection.Cast<X509Certificate2>().Where(
                        // prevent duplication in certificates
                        certificate => !certificates.Contains(certificate)))
                    {
                        certificates.Add(certificate);
                    }
                }
                finally
                {
                    store.Close();
                }
            }
            return certificates.ToArray();
        }

        /// <summary>
        /// Turns url into an absolute http or https URI, resolving it against previousUrl when one
        /// is given, and returns false with a message instead of throwing on bad input.
        /// </summary>
        private static bool TryMakeUrl(
            string url, Uri previousUrl, out Uri uri, out string errorMessage)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    errorMessage = "URL is an empty string.";
                    uri = null;
                    return false;
                }

                if (previousUrl == null)
                {
                    uri = new Uri(url);
                }
                else
                {
                    if (url.StartsWith(System.Uri.UriSchemeHttp, true, null) ||
                        url.StartsWith(System.Uri.UriSchemeHttps, true, null))
                    {
                        uri = new Uri(url);
                    }
                    else // support for relative URLs -> need to drop Query & Fragment to build the url correctly
                    {
                        var builder = new UriBuilder(previousUrl) {Path = url, Query = null, Fragment = null};
                        uri = builder.Uri;
                    }
                }
            }
            catch (UriFormatException e)
            {
                errorMessage = string.Format("Invalid URL '{0}': {1}", url, e.Message);
                uri = null;
                return false;
            }

            // EscapedUri vs OriginalString
            if (!uri.IsWellFormedOriginalString())
            {
                errorMessage = string.Format("URL '{0}' is not well-formed.", url);
                uri = null;
                return false;
            }
            // Rejects absolute URLs with other schemes, such as ftp or file.
            if (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps)
            {
                errorMessage = string.Format("URL '{0}' is not an HTTP/HTTPS URL.", url);
                uri = null;
                return false;
            }
            errorMessage = null;
            return true;
        }

        private static void GetFilenameAndContentType(WebResponse webResponse, out string filename, out string contentType)
        {
            filename = null;
            contentType = null;
            // A null response leaves both outputs null.
            if (webResponse == null)
                return;

            filename = GetFilename(webResponse);

            // must be after setting filename
            contentType = webResponse.ContentType;
            // Falls back to a type guessed from the file name's extension when the server sends no
            // Content-Type.
            if (string.IsNullOrEmpty(contentType))
                contentType = GetContentType(filename);
        }

        /// <summary>
        /// Returns application/octet-stream when there is no name or no extension; otherwise it
        /// uses the registry's "Content Type" for the extension and then the hard-coded table.
        /// </summary>
        private static string GetContentType(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return MediaTypeNames.Application.Octet;

            string ext = Path.GetExtension(filename);

            if (string.IsNullOrEmpty(ext))
            {
                return MediaTypeNames.Application.Octet;
            }

            // try to get Content-Type field from registry
            try
            {
                // For "report.pdf" this opens the ".pdf" key under HKEY_CLASSES_ROOT; a missing
                // key gives null and goes on to the table.
                using (RegistryKey localRegistryKey = Registry.ClassesRoot.OpenSubKey(ext))
                {
                    if (localRegistryKey != null)
                    {
                        var contentType = localRegistryKey.GetValue("Content Type") as string;
                        if (contentType != null)
                            return contentType;
                    }
                }
            }
            catch (Exception)
            {
                // silently bypass
            }

            return HardCodedMimeTypeDictionary.GetMimeType(ext);
        }

        /// <summary>
        /// Returns the header's filename parameter with any directory part removed, for example
        /// "dir/x.zip" becomes "x.zip", or null if the header or the parameter is missing.
        /// </summary>
        private static string ParseContentDisposition(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            var contentDisposition = new ContentDisposition(value);
            return string.IsNullOrEmpty(contentDisposition.FileName) ?
                null : Path.GetFileName(contentDisposition.FileName);
        }

        /// <summary>
        /// Prefers the Content-Disposition name, then the last path segment of the response URI,
        /// and finally the host name plus ".tmp".
        /// </summary>
        private static string GetFilename(WebResponse webResponse)
        {
            string filename = ParseContentDisposition(webResponse.Headers.Get("Content-Disposition"));

            if (!string.IsNullOrEmpty(filename))
                return filename;

            // NOTE Segments are never null or empty since URIs are guaranteed to be
            // absolute and thus contain a path
            filename = webResponse.ResponseUri.Segments.Length > 1
                ? webResponse.ResponseUri.Segments.Last() : null;

            // Should never happen
            if (string.IsNullOrEmpty(filename))
                filename = webResponse.ResponseUri.Host + ".tmp";

            return filename;
        }

        #endregion

        /// <summary>
        /// Called from the Status setter when a terminal status is set, after _statusLock is
        /// released.
        /// </summary>
        private void UpdateCounters()
        {
            // The unit of all of these durations is millisecond
            _counters.TotalDuration = _totalDurationStopwatch.ElapsedMilliseconds;
            _counters.InQueueDuration = _inQueueDurationStopwatch.ElapsedMilliseconds;
            _counters.InProgressDuration = _inProgressDurationStopwatch.ElapsedMilliseconds;
            _counters.ResponseDuration = _responseDurationStopwatch.ElapsedMilliseconds;
            _counters.DownloadDuration = _downloadDurationStopwatch.ElapsedMilliseconds;
        }
    }
}
