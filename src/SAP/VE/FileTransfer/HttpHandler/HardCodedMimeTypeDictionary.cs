/*
 * Maps a file extension, dot included, to a MIME type from a fixed table, and gives
 * application/octet-stream for a null or unlisted extension.
 */
namespace SAP.VE.FileTransfer.HttpHandler
{
    using System;
    using System.Collections.Generic;
    using System.Net.Mime;

    /// <summary>
    /// MIME types of common file extensions, used when neither the response nor the registry
    /// gives one. Extensions include the dot and are compared case-insensitively.
    /// </summary>
    internal static class HardCodedMimeTypeDictionary
    {
        /// <summary>
        /// With OrdinalIgnoreCase, ".PDF" and ".pdf" find the same entry, but "pdf" without the dot
        /// finds nothing. Adding a key that already exists in any letter case makes the initializer
        /// throw the first time the class is used.
        /// </summary>
        private static readonly Dictionary<string, string> _MimeTypes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { ".txt", "text/plain" },
                { ".log", "text/plain" },
                { ".csv", "text/csv" },
                { ".htm", "text/html" },
                { ".html", "text/html" },
                { ".xml", "text/xml" },
                { ".json", "application/json" },
                { ".css", "text/css" },
                { ".js", "application/javascript" },
                { ".bmp", "image/bmp" },
                { ".gif", "image/gif" },
                { ".ico", "image/x-icon" },
                { ".jpg", "image/jpeg" },
                { ".jpeg", "image/jpeg" },
                { ".png", "image/png" },
                { ".svg", "image/svg+xml" },
                { ".tif", "image/tiff" },
                { ".tiff", "image/tiff" },
                { ".pdf", "application/pdf" },
                { ".zip", "application/zip" },
                { ".gz", "application/gzip" },
                { ".mp3", "audio/mpeg" },
                { ".wav", "audio/wav" },
                { ".mp4", "video/mp4" },
                { ".mpeg", "video/mpeg" },
                { ".avi", "video/x-msvideo" },
                { ".doc", "application/msword" },
                { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
                { ".xls", "application/vnd.ms-excel" },
                { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
                { ".ppt", "application/vnd.ms-powerpoint" },
                { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            };

        public static string GetMimeType(string extension)
        {
            string mimeType;
            // The null check comes first because TryGetValue throws on a null key. For example,
            // ".Docx" gives the wordprocessingml type, while ".tar" and null both give
            // application/octet-stream.
            return extension != null && _MimeTypes.TryGetValue(extension, out mimeType) ? mimeType : MediaTypeNames.Application.Octet;
        }
    }
}
