/*
 * Carries the download state of one workshop item, with byte counts and flags for downloading and
 * installed.
 */
using System;
using Facepunch.Steamworks;
using Facepunch.Steamworks.Data;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Steamworks
{
    // ========================================
    // EVENT ARGUMENTS
    // ========================================
    public class DownloadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Identifies the workshop item that the other values describe.
        /// </summary>
        public ulong PublishedFileId { get; set; }
        public long BytesDownloaded { get; set; }
        public long BytesTotal { get; set; }
        public int Progress { get; set; }
        public bool IsDownloading { get; set; }
        public bool IsInstalled { get; set; }
    }
}
