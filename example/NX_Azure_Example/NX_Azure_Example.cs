/*
 * Runs the whole installer update path against the local emulator. It uploads the zip named by the
 * first argument into the container NX_Azure uses for nxView, then has NX_Azure connect, list that
 * container, pick the newest installer, clear old installers from the download folder, download in
 * the background and start the installer. The SDK upload and the NX_Azure calls share only the
 * account settings and the container name held on the nxAzure object. The main thread blocks until
 * the completion event fires, and a download error ends the process instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;

namespace NX_Azure
{
    // Example: puts an installer zip into the Azurite emulator's nxview container, then lists, finds the latest,
    // cleans up, downloads, unpacks and starts it through NX_Azure. Usage: NX_Azure_Example.exe <zip> <download folder>
    public class NX_Azure_Example
    {
        public static void Main(string[] args)
        {
            // Both arguments from the usage line are required: the local zip path first, then the
            // folder to download into.
            string zipFilename = args[0];
            string nxDownLoadFolderPath = args[1];
            NX_Azure nxAzure = new NX_Azure
            {
                nxCloudStorageAccountName = "devstoreaccount1",
                nxCloudStorageAccessKey = "Eby8djF68fZOymErkQaUDKoiSdiMVHT9EHtVF86pTJU9HHzoVc5UWYiRs5R4dw/L4HSREFDoq/CQRLkqfkJDOg==",
                nxCloudStorageBlobEndpoint = "http://127.0.0.1:10000/devstoreaccount1"
            };

            // The storage host's part: put the installer into the container with the Azure SDK
            CloudStorageAccount account = new CloudStorageAccount(new StorageCredentials(nxAzure.nxCloudStorageAccountName, nxAzure.nxCloudStorageAccessKey), new Uri(nxAzure.nxCloudStorageBlobEndpoint), null, null, null);
            // The container name is read from nxAzure rather than written out, so the upload lands
            // in the container that the listing and latest-installer calls below search.
            CloudBlobContainer container = account.CreateCloudBlobClient().GetContainerReference(nxAzure.nxCloudStorageContainerName_NXView);
            container.CreateIfNotExists();
            // The blob is named by the file name alone, for example nxview_v20.3.15.zip, so its
            // version text is what the latest-installer lookup reads.
            container.GetBlockBlobReference(Path.GetFileName(zipFilename)).UploadFromFile(zipFilename);
            Console.WriteLine("Uploaded " + zipFilename + " to " + container.Name);

            // Through NX_Azure
            Console.WriteLine("Connected: " + nxAzure.NX_Cloud_ConnectStorageAccount());

            // The list starts null and is assigned through the ref argument, as the tests also
            // rely on.
            List<string> filelist = null;
            nxAzure.NX_Get_FileList_nxView(ref filelist);
            Console.WriteLine("Files in " + container.Name + ": " + string.Join(", ", filelist));

            string msiFilename = null;
            DateTime versionDate = default(DateTime);
            // An empty container gives false, so the example stops before touching the download
            // folder.
            if (!nxAzure.NXGet_Latest_NXView_MSI_Filename(ref msiFilename, ref versionDate))
            {
                Console.WriteLine("No installer in " + container.Name);
                return;
            }
            Console.WriteLine("Latest: " + msiFilename + " of " + versionDate.ToString("yyyy-MM-dd"));

            // The folder must exist before cleanup and the download write into it.
            Directory.CreateDirectory(nxDownLoadFolderPath);
            nxAzure.NXCleanupCloudFiles(nxDownLoadFolderPath);

            // Handlers are attached before the download starts, because the asynchronous call can
            // raise them as soon as it begins.
            ManualResetEvent downloadComplete = new ManualResetEvent(false);
            nxAzure.NXAzureBlobDownloadEvent += (sender, e) => Console.WriteLine("Downloaded " + e.dlPercentComplete.ToString("0.0") + "%");
            nxAzure.NXAzureBlobDownloadComplete_Event += (sender, e) => downloadComplete.Set();
            // Exiting is needed here because the completion event is not raised after an error, so
            // the wait below would otherwise never return.
            nxAzure.NXAzureBlobDownloadError_Event += (sender, e) => { Console.WriteLine("Download failed: " + e.GetException().Message); Environment.Exit(1); };
            nxAzure.NXAzure_BlockBlob_Download_Async(container.Name, msiFilename, nxDownLoadFolderPath);
            downloadComplete.WaitOne();
            Console.WriteLine("Download complete");

            // The two-argument form takes the downloaded zip and the folder, unpacks it there over
            // any older installer and starts the MSI inside. The printed name assumes the MSI is
            // named after the zip, so nxview_v20.3.15.zip is reported as nxview_v20.3.15.msi.
            nxAzure.NXMSI_StartProcess(Path.Combine(nxDownLoadFolderPath, msiFilename), nxDownLoadFolderPath);
            Console.WriteLine("Started " + Path.GetFileNameWithoutExtension(msiFilename) + ".msi");
        }
    }
}
