using System.Collections.Generic;
using System.IO;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// The content type of a file from its extension, for attachments.
    /// </summary>
    public static class MimeMap
    {
        private static readonly Dictionary<string, string> Types = new(System.StringComparer.OrdinalIgnoreCase)
        {
            { ".txt", "text/plain" }, { ".csv", "text/csv" }, { ".htm", "text/html" }, { ".html", "text/html" },
            { ".xml", "text/xml" }, { ".json", "application/json" }, { ".pdf", "application/pdf" }, { ".zip", "application/zip" },
            { ".doc", "application/msword" }, { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xls", "application/vnd.ms-excel" }, { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" }, { ".mp4", "video/mp4" }, { ".mp3", "audio/mpeg" }
        };

        /// <summary>
        /// Unknown extensions give the generic binary type.
        /// </summary>
        public static string GetMimeType(string fileName) =>
            Types.TryGetValue(Path.GetExtension(fileName) ?? string.Empty, out var type) ? type : "application/octet-stream";
    }
}
