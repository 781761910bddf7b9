/*
 * Exports the same handler under the "https" name; HTTPS-only steps, such as client certificates,
 * are chosen inside the download task by URI scheme.
 */
namespace SAP.VE.FileTransfer.HttpHandler
{
    using System.ComponentModel.Composition;

    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IProtocolHandler))]
    [ExportMetadata("ProtocolName", "https")]
    internal class HttpsHandler : HttpHandler
    {
        [ImportingConstructor]
        public HttpsHandler(IDownloadContext context, ISettings settings) : base(context, settings)
        {
        }
    }
}
