/*
 * Registers as the shared MEF protocol handler for "http". Each call to CreateDownloadTask builds
 * a new HttpDownloadTask that shares the injected context and settings.
 */
namespace SAP.VE.FileTransfer.HttpHandler
{
    using System;
    using System.ComponentModel.Composition;
    using System.Net;

    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IProtocolHandler))]
    [ExportMetadata("ProtocolName", "http")]
    internal class HttpHandler : IProtocolHandler
    {
        private readonly IDownloadContext _context;
        private readonly ISettings _settings;

        [ImportingConstructor]
        public HttpHandler(IDownloadContext context, ISettings settings)
        {
            _context = context;
            _settings = settings;
            // Changes the process-wide limit for connection points created later; on 8 cores this
            // gives 96.
            ServicePointManager.DefaultConnectionLimit = Environment.ProcessorCount * 12;
        }

        public IDownloadTask CreateDownloadTask(string uri, string localFolder)
        {
            return new HttpDownloadTask(_context, _settings, uri, localFolder);
        }
    }
}
