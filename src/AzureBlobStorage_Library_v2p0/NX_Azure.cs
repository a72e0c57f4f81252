using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;

namespace NX_Azure
{
    public class NX_Azure
    {
        public string nxCloudStorageAccountName { get; set; } = "your-storage-account-name";
        public string nxCloudStorageAccessKey { get; set; } = "YOUR_STORAGE_ACCESS_KEY";
        public string nxCloudStorageContainerName_NXView { get; set; } = "nxview";
        public string nxCloudStorageContainerName_NXConcurrentDownloader { get; set; } = "nxconcurrentdownloader";
        public string nxCloudStorageContainerName_NXOTA_Firmware_Uploader_App { get; set; } = "nxota-firmware-uploader-app";
        public string nxCloudStorageContainerName_NXSessionDownloaderApp { get; set; } = "nxsessiondownloaderapp";
        public string nxCloudStorageContainerName_NXSessions { get; set; } = "nxsessions";
        /// <summary>
        /// When this is set, the account name and key are still used, but only the blob endpoint is
        /// configured. The other service endpoints are null.
        /// </summary>
        public string nxCloudStorageBlobEndpoint { get; set; } = null; //set to use another blob endpoint, e.g. the storage emulator

        CloudStorageAccount nxCloudStorageAccount { get; set; }

        // Event Functionality
        /*******************************************************************************************************/
        public delegate void NXAzureBlobDownloadComplete_EventHandler(object sender, EventArgs e);
        /*******************************************************************************************************/
        public delegate void NXAzureBlobDownloadEventHandler(object sender, NXAzureDownload_EventArgs e);

        public event NXAzureBlobDownloadEventHandler NXAzureBlobDownloadEvent;
        public event NXAzureBlobDownloadComplete_EventHandler NXAzureBlobDownloadComplete_Event;
        public event ErrorEventHandler NXAzureBlobDownloadError_Event; //signals an error that stopped the download thread

        //Threading related settings and variables
        /*******************************************************************************************************/
        Thread nxDownloadThread = null;
        /// <summary>
        /// This is polled by the download thread after each chunk.
        /// </summary>
        public bool isUserCanceled_DownloadOperation = false; //set if user cancels nxOTA update operation 
        string filenameToDownLoad;
        string nxDownLoadFolderPath;
        string nxCloudStorageFolderToAccess;
        /*******************************************************************************************************/

        public bool NX_Cloud_ConnectStorageAccount()
        {
            // Create instances for Cloud Account
            if (nxCloudStorageBlobEndpoint != null)
                nxCloudStorageAccount = new CloudStorageAccount(new StorageCredentials(nxCloudStorageAccountName, nxCloudStorageAccessKey), new Uri(nxCloudStorageBlobEndpoint), null, null, null);
            else
                nxCloudStorageAccount = new CloudStorageAccount(new StorageCredentials(nxCloudStorageAccountName, nxCloudStorageAccessKey), useHttps: true);

            // A constructor never returns null, so this always returns true. Wrong credentials
            // show up only on the first storage request.
            if (nxCloudStorageAccount != null) return true;
            else return false;
        }

        public bool NX_Cloud_DisconnectStorageAccount()
        {
            // After this, any listing or download call fails on the null account until Connect is
            // called again.
            nxCloudStorageAccount = null;
            return true;
        }

        public bool NXPingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                // The timeout is 3000 ms. Name-lookup failures surface as the exceptions caught
                // below, so the method returns false instead of throwing.
                PingReply reply = pinger.Send(nameOrAddress, 3000);// 3000.. for longer delay.. 
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Mono throws a failed name lookup as a SocketException: discard it as well and return false;
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }

            return pingable;
        }

        public bool IsConnectedToInternet()
        {
            // This tests reachability by ICMP ping to a fixed host. Networks that block ping
            // report false even when HTTPS to storage would work.
            return NXPingHost("www.apple.com");
        }

        // Works on all filetypes - gets array of filenames in cloud path...
        public void NXCloudGet_ContainerFileList(string nxCloudStorageContainerName, ref List<string> filelist)
        {

            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = nxCloudStorageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            CloudBlobContainer container = blobClient.GetContainerReference(nxCloudStorageContainerName);
            // This request sets the container to private on every call. It needs the account key
            // to have rights to change permissions, and the container must already exist.
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            // With useFlatBlobListing false, only top-level items are returned, and virtual
            // folders come back as CloudBlobDirectory. The cast below expects every top-level item
            // to be a block blob.
            var filesInContainer = container.ListBlobs(null, false);
            // The caller's list is replaced, not appended to.
            filelist = new List<string>();
            foreach (IListBlobItem item in filesInContainer)
            {
                filelist.Add(((CloudBlockBlob)item).Name);
            }
        }

        // Hard code fixed container - to nxOTA Firmware Uploader App
        public void NX_Get_FileList_nxOTA_FirmwareUploaderApp(ref List<string> filelist)
        {
            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = nxCloudStorageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            CloudBlobContainer container = blobClient.GetContainerReference(nxCloudStorageContainerName_NXOTA_Firmware_Uploader_App);
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            var filesInContainer = container.ListBlobs(null, false);
            filelist = new List<string>();
            foreach (IListBlobItem item in filesInContainer)
            {
                filelist.Add(((CloudBlockBlob)item).Name);
            }
        }

        // Hard code fixed container - to nxView
        public void NX_Get_FileList_nxView(ref List<string> filelist)
        {
            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = nxCloudStorageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            CloudBlobContainer container = blobClient.GetContainerReference(nxCloudStorageContainerName_NXView);
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            var filesInContainer = container.ListBlobs(null, false);
            filelist = new List<string>();
            foreach (IListBlobItem item in filesInContainer)
            {
                filelist.Add(((CloudBlockBlob)item).Name);
            }
        }

        // Hard code fixed container - to nxConcurrentDownloader
        public void NX_Get_FileList_NXConcurrentDownloader(ref List<string> filelist)
        {
            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = nxCloudStorageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            CloudBlobContainer container = blobClient.GetContainerReference(nxCloudStorageContainerName_NXConcurrentDownloader);
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            var filesInContainer = container.ListBlobs(null, false);
            filelist = new List<string>();
            foreach (IListBlobItem item in filesInContainer)
            {
                filelist.Add(((CloudBlockBlob)item).Name);
            }
        }

        // Hard code fixed container - to nxMako HotSpot Apps
        public void NXCloudGet_FileList_nxHotSpotApp(ref List<string> filelist)
        {
            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = nxCloudStorageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            CloudBlobContainer container = blobClient.GetContainerReference(nxCloudStorageContainerName_NXSessionDownloaderApp);
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            var filesInContainer = container.ListBlobs(null, false);
            filelist = new List<string>();
            foreach (IListBlobItem item in filesInContainer)
            {
                filelist.Add(((CloudBlockBlob)item).Name);
            }
        }

        // Get Folders and Directories - requires flatBlobObject to be FALSE
        public void NXCloudGet_FileList_nxSessions(ref List<string> filelist, bool useFlatBlobListing = true)
        {
            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = nxCloudStorageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            CloudBlobContainer container = blobClient.GetContainerReference(nxCloudStorageContainerName_NXSessions);
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            // The default flat listing returns every blob with its full path and no folder items.
            // Pass false to get the top-level folder prefixes, which end in "/".
            var filesInContainer = container.ListBlobs(null, useFlatBlobListing);
            filelist = new List<string>();
            foreach (IListBlobItem item in filesInContainer)
            {
                if (item is CloudBlobDirectory)
                {
                    filelist.Add(((CloudBlobDirectory)item).Prefix ?? "");
                }
                else if (item is CloudBlockBlob)
                {
                    filelist.Add(((CloudBlockBlob)item).Name);
                }
            }
        }

        public bool NXCloudGet_Latest_NXConcurrentDownloader(ref string msiFilename, ref DateTime versionDate)
        {
            // The out values are cleared first, so a failed lookup never leaves the caller's
            // earlier values in place.
            msiFilename = null;
            versionDate = default(DateTime);

            List<string> fileList_Cloud = null;
            NXCloudGet_ContainerFileList(nxCloudStorageContainerName_NXConcurrentDownloader, ref fileList_Cloud);
            return NXStrip_MSIFilename(fileList_Cloud, ref msiFilename, ref versionDate);
        }

        public void NXMSI_StartProcess(string _msiZipFilenamePath, string _nxMSI_DownloadFolderPath) //Overloaded for above
        {
            //Extract and Clean up previous Installations
            NX_Application_Updater nxMSI_Updater = new NX_Application_Updater();
            // The .msi path is derived from the zip name. For example, "App_v21.4.7.zip" in folder
            // F gives "F\App_v21.4.7.msi".
            string msiFilenamePath = _nxMSI_DownloadFolderPath + "\\" + System.IO.Path.GetFileNameWithoutExtension(_msiZipFilenamePath) + ".msi";

            // Leftover .msi and Setup.exe files are deleted before extracting, so the installer
            // that is started comes from this archive.
            if (System.IO.File.Exists(msiFilenamePath))
            {
                System.IO.File.Delete(msiFilenamePath);
            }

            string setupFile = _nxMSI_DownloadFolderPath + "\\Setup.exe";
            if (System.IO.File.Exists(setupFile))
            {
                System.IO.File.Delete(setupFile);
            }

            if (nxMSI_Updater.ZipExtractToDirectory(_msiZipFilenamePath, _nxMSI_DownloadFolderPath))
            {
                System.Diagnostics.Process startMSI = new System.Diagnostics.Process();
                startMSI.StartInfo.FileName = msiFilenamePath;
                startMSI.Start();
            }
            else
            {
                // When extraction fails, nothing is started and the updater's message is shown
                // instead.
                MessageBox.Show(nxMSI_Updater.errorState_Message, "NX_Updater Error", MessageBoxButtons.OK);
            }
        }

        // NXOTA App Firmware Updater
        public bool NXGet_Latest_NXOTA_FirmwareUploaderApp_Filename(ref string msiFilename, ref DateTime versionDate)
        {
            msiFilename = null;
            versionDate = default(DateTime);

            List<string> fileList_Cloud_Azure = null;
            NXCloudGet_ContainerFileList(nxCloudStorageContainerName_NXOTA_Firmware_Uploader_App, ref fileList_Cloud_Azure);
            return NXStrip_MSIFilename(fileList_Cloud_Azure, ref msiFilename, ref versionDate);
        }

        public bool NXGet_Latest_NXView_MSI_Filename(ref string msiFilename, ref DateTime versionDate)
        {
            msiFilename = null;
            versionDate = default(DateTime);

            List<string> fileList_Cloud_Azure = null;
            NXCloudGet_ContainerFileList(nxCloudStorageContainerName_NXView, ref fileList_Cloud_Azure);
            return NXStrip_MSIFilename(fileList_Cloud_Azure, ref msiFilename, ref versionDate);
        }

        // NXMakeHotspotApp_MSI.msi
        public bool NXGet_Latest_NXMako_HotSpotApp_MSI_Filename(ref string msiFilename, ref DateTime versionDate)
        {
            msiFilename = null;
            versionDate = default(DateTime);

            List<string> fileList_Cloud_Azure = null;
            NXCloudGet_ContainerFileList(nxCloudStorageContainerName_NXSessionDownloaderApp, ref fileList_Cloud_Azure);
            return NXStrip_MSIFilename(fileList_Cloud_Azure, ref msiFilename, ref versionDate);
        }

        private bool NXStrip_MSIFilename(List<string> filelist, ref string msiFilename, ref DateTime versionDate)
        {
            bool newFileFoundFlag = false; //default no new file was found bc there might be no files in repository...

            List<string> msiFilenamesList = new List<string>();
            List<DateTime> msiFilenames_DateTimeVersion_List = new List<DateTime>();

            // An empty container returns false and leaves the caller's values as the caller reset
            // them.
            if (filelist.Count == 0) return false;

            foreach (string cloudFilename in filelist)
            {
                string appNameAndVersion = System.IO.Path.GetFileNameWithoutExtension(cloudFilename);

                string[] splitAppNameAndVersion = appNameAndVersion.Split('_');
                int idxV = splitAppNameAndVersion.Length - 1;

                string[] splitVersion = splitAppNameAndVersion[idxV].Split('.');

                string yearVers = splitVersion[0].Remove(0, 1);
                string monthVers = splitVersion[1];
                string dayVers = splitVersion[2];

                // The version comes from the text after the last underscore, with its first
                // character dropped. For example, "App_v21.4.7.zip" gives "v21.4.7", then year
                // 2000+21, month 4, day 7. A name without an underscore-separated
                // "x<yy>.<mm>.<dd>" part makes the indexing or int.Parse throw, and one bad name
                // fails the whole lookup.
                DateTime _msiFilename_DateTimeVersion = new DateTime(2000 + int.Parse(yearVers), int.Parse(monthVers), int.Parse(dayVers));

                //Gets back ALL Azure Cloud MSI exporter versions...
                msiFilenamesList.Add(cloudFilename);
                msiFilenames_DateTimeVersion_List.Add(_msiFilename_DateTimeVersion);
            }

            //Latest Exporter version of REsult in Cloud Repo
            int idx_latest = 0;
            msiFilename = msiFilenamesList[idx_latest];
            newFileFoundFlag = true; //Files found in Cloud Repo, the latest of them is picked below
            // The comparison is strict, so of several files with the same date the first one
            // listed wins.
            for (int i = 0; i < msiFilenamesList.Count; i++)
            {
                if (msiFilenames_DateTimeVersion_List[i].Ticks > msiFilenames_DateTimeVersion_List[idx_latest].Ticks)
                {
                    idx_latest = i;
                    newFileFoundFlag = true; //Later Version Found!
                }
            }

            msiFilename = msiFilenamesList[idx_latest];
            versionDate = msiFilenames_DateTimeVersion_List[idx_latest];

            // This is reached only with at least one file, so the result here is true. False comes
            // only from the empty-list return above.
            return newFileFoundFlag;
        }

        public void NXCleanupCloudFiles(string nxFolderPath_AppData)
        {
            // Clean Out nxUpdater .msi/.zip files from AppData/Roaming folder
            try
            {
                // Only .msi and .zip files with "nx" in the name are removed. Pattern matching is
                // case-insensitive on Windows.
                String[] msiInstallerAppFilenames = System.IO.Directory.GetFiles(nxFolderPath_AppData, "*nx*.msi");
                // File.Delete does not throw for a missing file. Any other failure, in this delete
                // or in the loops, skips the rest of the cleanup, because the catch below ignores
                // it.
                System.IO.File.Delete(nxFolderPath_AppData + "\\setup.exe");
                foreach (var msiInstallerApp in msiInstallerAppFilenames)
                {
                    System.IO.File.Delete(msiInstallerApp);
                }

                String[] msiInstallerZipFilenames = System.IO.Directory.GetFiles(nxFolderPath_AppData, "*nx*.zip");
                foreach (var msiInstallerZipFilename in msiInstallerZipFilenames)
                {
                    System.IO.File.Delete(msiInstallerZipFilename);
                }
            }
            catch (Exception)
            {
            }
        }

        public void NXAzure_BlockBlob_Download_Async(string _nxCloudStorageFolderToAccess, string _filenameToDownLoad, string _downLoadPath)
        {
            filenameToDownLoad = _filenameToDownLoad;
            nxDownLoadFolderPath = _downLoadPath;
            nxCloudStorageFolderToAccess = _nxCloudStorageFolderToAccess;
            // The flag is cleared before the thread starts, so a cancel from an earlier download
            // does not stop this one. The fields set above are read by the running thread, so
            // start only one download per instance at a time.
            isUserCanceled_DownloadOperation = false;

            // Threading Related.. an error on the download thread is signalled to subscriptions instead of ending the process
            System.Threading.ThreadStart nxDownloadThreadStart = () =>
            {
                try
                {
                    DownloadRange_Async();
                }
                catch (Exception ex)
                {
                    // An exception thrown by a progress or completion handler also ends up here,
                    // because those handlers run inside DownloadRange_Async.
                    NXAzureBlobDownloadError_Event?.Invoke(this, new ErrorEventArgs(ex));
                }
            };
            nxDownloadThread = new System.Threading.Thread(nxDownloadThreadStart);
            nxDownloadThread.Start();
        }

        private void DownloadRange_Async()
        {
            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = nxCloudStorageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            CloudBlobContainer container = blobClient.GetContainerReference(nxCloudStorageFolderToAccess);
            // The container is set private before each download, which costs an extra request.
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            // Get a reference to the blob to download.
            CloudBlockBlob blob = container.GetBlockBlobReference(filenameToDownLoad);

            // Need to fetch attributes to be able to get blob properties.
            blob.FetchAttributes();
            long fileByteLength_Remaining = blob.Properties.Length;
            long fileByteLength_Total = blob.Properties.Length;

            long currentPosition = 0;

            // This is the target to save to.
            string blobFile = nxDownLoadFolderPath + "\\" + filenameToDownLoad;

            // Each request fetches at most 2 MiB. A 5 MiB blob takes three requests of 2, 2 and 1
            // MiB, and reports progress of 40, 80 and 100 percent.
            const int bufferSize = 2 * 1024 * 1024; //2M

            // This is a do-while, so one range request is made even when the blob length is 0.
            do
            {
                long fileByteLengthToRead = Math.Min(bufferSize, fileByteLength_Remaining);
                Byte[] downloadedBytes = new byte[fileByteLengthToRead];

                // Reset stream position to 0
                using (MemoryStream s = new MemoryStream())
                {
                    blob.DownloadRangeToStream(s, currentPosition, fileByteLengthToRead);

                    s.Position = 0;
                    s.Read(downloadedBytes, 0, downloadedBytes.Length);

                    // The file is reopened for every chunk. Each chunk is placed at its own offset
                    // by the position set below.
                    using (System.IO.FileStream fs = new System.IO.FileStream(blobFile, System.IO.FileMode.OpenOrCreate))
                    {
                        fs.Position = currentPosition;
                        fs.Write(downloadedBytes, 0, downloadedBytes.Length);
                    }
                }

                // Adjust currentOffset and bytes left to read.
                currentPosition += fileByteLengthToRead;
                fileByteLength_Remaining -= fileByteLengthToRead;

                // Progress Bar
                if (fileByteLength_Total > 0)
                {
                    double dlBytesTotal = fileByteLength_Total;
                    double dlBytesDownloaded = dlBytesTotal - fileByteLength_Remaining;
                    double dlPercentComplete = dlBytesDownloaded / dlBytesTotal * 100;

                    // Progress, completion and error events are raised on the download thread, not
                    // the UI thread. Handlers that touch Windows Forms controls must marshal to
                    // it.
                    NXAzureBlobDownloadEvent?.Invoke(this, new NXAzureDownload_EventArgs(dlPercentComplete));
                }
            } while (fileByteLength_Remaining > 0 && !isUserCanceled_DownloadOperation);

            // Downloading Complete and not cancelled
            if (!isUserCanceled_DownloadOperation)
            {
                // Signals completion to subscriptions...
                NXAzureBlobDownloadComplete_Event?.Invoke(this, null);
            }
        }


        // Method to extract the MSI after Application MSI Version Check and start the update process
        public void NXMSI_StartProcess(string extractToPath, string zipFilename, string msiFilenamePath) //Overloaded for above
        {
            //Extract and Clean up previous Installations
            NX_Application_Updater nxMSI_Updater = new NX_Application_Updater();
            // Unlike the other overload, this one deletes nothing before extracting. The installer
            // path is given by the caller rather than derived from the zip name.
            if (nxMSI_Updater.ZipExtractToDirectory(zipFilename, extractToPath))
            {
                System.Diagnostics.Process startMSI = new System.Diagnostics.Process();
                startMSI.StartInfo.FileName = msiFilenamePath;
                startMSI.Start();
            }
            else
            {
                MessageBox.Show(nxMSI_Updater.errorState_Message, "NX_Updater Error", MessageBoxButtons.OK);
            }
        }

        public void NXAzure_DownloadFile(string filenameToDownLoad, string downLoadPath)
        {
            // Create a blob client for interacting with the blob service.
            CloudBlobClient blobClient = nxCloudStorageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            CloudBlobContainer container = blobClient.GetContainerReference(nxCloudStorageContainerName_NXView);
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            CloudBlockBlob blob = container.GetBlockBlobReference(filenameToDownLoad);
            // Here downLoadPath is the full target file path, not a folder, and an existing file
            // is overwritten. This always reads from the nxView container, whatever container was
            // used to list the file.
            blob.DownloadToFile(downLoadPath, System.IO.FileMode.Create);
        }
    }
}
