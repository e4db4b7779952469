/*
 * Event data for one published file id: downloaded and total byte counts, an integer progress
 * value, and downloading and installed flags.
 */
using System;

namespace DraneLix.Services.Steamworks
{
    public class DownloadProgressEventArgs : EventArgs
    {
        public ulong PublishedFileId { get; set; }
        
        public long BytesDownloaded { get; set; }
        public long BytesTotal { get; set; }
        
        public int Progress { get; set; }
        
        public bool IsDownloading { get; set; }
        
        public bool IsInstalled { get; set; }
    }
}
