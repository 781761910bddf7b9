namespace SAP.VE.FileTransfer.HttpHandler
{
    /// <summary>
    /// Error for an HTTP status that the task cannot handle. Code holds the HTTP status code.
    /// </summary>
    internal class HttpDownloadTaskError : IDownloadTaskError
    {
        public HttpDownloadTaskError(int statusCode, string message)
        {
            Code = statusCode;
            Message = message;
        }

        public int Code { get; private set; }

        public string Message { get; private set; }
    }
}
