using System;

namespace NX_Azure
{
    // Carries the download progress of NX_Azure.NXAzureBlobDownloadEvent to its subscriptions...
    public class NXAzureDownload_EventArgs : EventArgs
    {
        /// <summary>
        /// Percent of the blob written so far; the last event gives 100.
        /// </summary>
        public double dlPercentComplete { get; private set; }

        public NXAzureDownload_EventArgs(double _dlPercentComplete)
        {
            dlPercentComplete = _dlPercentComplete;
        }
    }
}
