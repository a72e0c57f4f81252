/*
 * Exercises NX_Azure end to end against a running emulator. Each fact builds its own container and
 * blobs through the Azure SDK with NXHostContainer, connects a new NX_Azure through NXConnect, and
 * points the matching container-name property at that container. The facts cover listing, choosing
 * the latest installer, background download with progress, error and cancel, direct download,
 * unpacking and starting an installer, local cleanup and ping. Every fact uses its own container
 * name, so no fact sees another's blobs. Local files go to new GUID-named temp folders. Waits on
 * ManualResetEvents are limited to 60 seconds, so an event that never comes fails the fact instead
 * of hanging it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using Xunit;

namespace NX_Azure.Tests
{
    // Each job of NX_Azure against the Azurite storage emulator on 127.0.0.1:10000 (the README's test command starts it)
    public class NX_Azure_Tests
    {
        /// <summary>
        /// In the emulator's path-style address the account name follows the host and port, so it
        /// appears both here and as the account name.
        /// </summary>
        const string nxEmulatorBlobEndpoint = "http://127.0.0.1:10000/devstoreaccount1";
        const string nxEmulatorAccountName = "devstoreaccount1";
        const string nxEmulatorAccessKey = "Eby8djF68fZOymErkQaUDKoiSdiMVHT9EHtVF86pTJU9HHzoVc5UWYiRs5R4dw/L4HSREFDoq/CQRLkqfkJDOg==";

        /// <summary>
        /// Asserting the connection here fails a fact at once on a bad connection, rather than
        /// letting a later check fail for that reason.
        /// </summary>
        static NX_Azure NXConnect()
        {
            NX_Azure nxAzure = new NX_Azure { nxCloudStorageAccountName = nxEmulatorAccountName, nxCloudStorageAccessKey = nxEmulatorAccessKey, nxCloudStorageBlobEndpoint = nxEmulatorBlobEndpoint };
            Assert.True(nxAzure.NX_Cloud_ConnectStorageAccount());
            return nxAzure;
        }

        // The storage host's part: a container and its blobs, put there with the Azure SDK directly
        static CloudBlobContainer NXHostContainer(string containerName, params string[] blobNames)
        {
            // Only the blob endpoint is given; the queue, table and file endpoints of this
            // constructor stay null.
            CloudStorageAccount account = new CloudStorageAccount(new StorageCredentials(nxEmulatorAccountName, nxEmulatorAccessKey), new Uri(nxEmulatorBlobEndpoint), null, null, null);
            CloudBlobContainer container = account.CreateCloudBlobClient().GetContainerReference(containerName);
            // CreateIfNotExists and uploading over existing names let the facts run again against
            // an emulator that still holds data from earlier runs.
            container.CreateIfNotExists();
            foreach (string blobName in blobNames)
            {
                // Each blob's content is its own name, which the DownloadFile fact compares
                // against the written file.
                container.GetBlockBlobReference(blobName).UploadText(blobName);
            }
            return container;
        }

        static string NXTempFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call yields a new, empty
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "nxtests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The installer zip: the MSI stand-in from stubs/ as nxview_v20.3.15.msi in nxview_v20.3.15.zip
        static string NXInstallerZip(string folder)
        {
            string zipFilename = Path.Combine(folder, "nxview_v20.3.15.zip");
            using (ZipArchive zip = ZipFile.Open(zipFilename, ZipArchiveMode.Create))
            {
                // MsiStandIn.exe must sit in the test output folder. Stored under the .msi name,
                // it writes a .ran file beside itself when run, and that file is what
                // NXWaitForFile polls for.
                zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MsiStandIn.exe"), "nxview_v20.3.15.msi");
            }
            return zipFilename;
        }

        static bool NXWaitForFile(string filename)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. The final check still counts a
            // file that appears during the last sleep.
            for (int i = 0; i < 300 && !File.Exists(filename); i++) Thread.Sleep(100);
            return File.Exists(filename);
        }

        [Fact]
        public void FileList_nxView_ListsTheContainersBlobsAndKeepsThemPrivate()
        {
            CloudBlobContainer container = NXHostContainer("nxview-list", "nxview_v20.1.2.zip", "nxview_v20.3.15.zip");
            NX_Azure nxAzure = NXConnect();
            nxAzure.nxCloudStorageContainerName_NXView = "nxview-list";

            List<string> filelist = null;
            nxAzure.NX_Get_FileList_nxView(ref filelist);

            // The exact sequence relies on blob listings coming back in name order, and
            // "nxview_v20.1.2.zip" sorts before "nxview_v20.3.15.zip".
            Assert.Equal(new[] { "nxview_v20.1.2.zip", "nxview_v20.3.15.zip" }, filelist);
            // NXHostContainer creates the container with public access off, so this shows the
            // listing did not open it up.
            Assert.Equal(BlobContainerPublicAccessType.Off, container.GetPermissions().PublicAccess);
        }

        [Fact]
        public void FileList_nxSessions_GivesFoldersOrTheFlatListing()
        {
            NXHostContainer("nxsessions-list", "dev1/session1.bin", "top.bin");
            NX_Azure nxAzure = NXConnect();
            nxAzure.nxCloudStorageContainerName_NXSessions = "nxsessions-list";

            List<string> filelist = null;
            // With false, the listing stops at the top level: dev1/session1.bin shows only as its
            // virtual folder "dev1/". The default call below gives the flat listing with full
            // names.
            nxAzure.NXCloudGet_FileList_nxSessions(ref filelist, false);
            Assert.Equal(new[] { "dev1/", "top.bin" }, filelist);

            nxAzure.NXCloudGet_FileList_nxSessions(ref filelist);
            Assert.Equal(new[] { "dev1/session1.bin", "top.bin" }, filelist);
        }

        [Fact]
        public void Latest_NXView_MSI_Filename_IsTheNewestDateInTheName()
        {
            NXHostContainer("nxview-latest", "nxview_v19.12.1.zip", "nxview_v20.3.15.zip", "nxview_v20.1.2.zip");
            NX_Azure nxAzure = NXConnect();
            nxAzure.nxCloudStorageContainerName_NXView = "nxview-latest";

            string msiFilename = null;
            DateTime versionDate = default(DateTime);
            Assert.True(nxAzure.NXGet_Latest_NXView_MSI_Filename(ref msiFilename, ref versionDate));
            Assert.Equal("nxview_v20.3.15.zip", msiFilename);
            // The version is read from the name: nxview_v20.3.15 gives the two-digit year 20 as
            // 2020, then month 3 and day 15.
            Assert.Equal(new DateTime(2020, 3, 15), versionDate);

            NXHostContainer("nxview-one", "nxview_v20.3.15.zip");
            nxAzure.nxCloudStorageContainerName_NXView = "nxview-one";
            Assert.True(nxAzure.NXGet_Latest_NXView_MSI_Filename(ref msiFilename, ref versionDate));
            Assert.Equal("nxview_v20.3.15.zip", msiFilename);

            NXHostContainer("nxview-empty");
            nxAzure.nxCloudStorageContainerName_NXView = "nxview-empty";
            // The empty container gives false and sets msiFilename back to null, even though the
            // call before had set it.
            Assert.False(nxAzure.NXGet_Latest_NXView_MSI_Filename(ref msiFilename, ref versionDate));
            Assert.Null(msiFilename);
        }

        [Fact]
        public void BlockBlob_Download_Async_DownloadsInRangesWithProgress()
        {
            // The data is 5 MiB plus 123 bytes, 5,243,003 in all, so the last part is not a whole
            // range. The pattern i*7 mod 251 repeats every 251 bytes, which divides no
            // power-of-two offset, so a range written at the wrong place changes the final
            // comparison.
            byte[] blobBytes = Enumerable.Range(0, 5 * 1024 * 1024 + 123).Select(i => (byte)(i * 7 % 251)).ToArray();
            NXHostContainer("nxview-range").GetBlockBlobReference("nxview_v20.3.15.zip").UploadFromByteArray(blobBytes, 0, blobBytes.Length);
            NX_Azure nxAzure = NXConnect();
            string folder = NXTempFolder();
            List<double> progress = new List<double>();
            ManualResetEvent completed = new ManualResetEvent(false);
            nxAzure.NXAzureBlobDownloadEvent += (sender, e) => progress.Add(e.dlPercentComplete);
            nxAzure.NXAzureBlobDownloadComplete_Event += (sender, e) => completed.Set();

            nxAzure.NXAzure_BlockBlob_Download_Async("nxview-range", "nxview_v20.3.15.zip", folder);

            Assert.True(completed.WaitOne(60000));
            // The test expects exactly three progress reports, each higher than the last, the
            // first above 39 percent and the last exactly 100.
            Assert.Equal(3, progress.Count);
            Assert.True(progress[0] > 39 && progress[0] < progress[1] && progress[1] < progress[2]);
            Assert.Equal(100, progress[2]);
            Assert.Equal(blobBytes, File.ReadAllBytes(Path.Combine(folder, "nxview_v20.3.15.zip")));
        }

        [Fact]
        public void BlockBlob_Download_Async_MissingBlob_SignalsTheErrorWithoutCompletion()
        {
            // The container exists but has no blob of the requested name.
            NXHostContainer("nxview-missing");
            NX_Azure nxAzure = NXConnect();
            Exception downloadError = null;
            ManualResetEvent failed = new ManualResetEvent(false);
            bool completed = false;
            nxAzure.NXAzureBlobDownloadError_Event += (sender, e) => { downloadError = e.GetException(); failed.Set(); };
            nxAzure.NXAzureBlobDownloadComplete_Event += (sender, e) => completed = true;

            nxAzure.NXAzure_BlockBlob_Download_Async("nxview-missing", "nxview_v20.3.15.zip", NXTempFolder());

            Assert.True(failed.WaitOne(60000));
            Assert.IsType<StorageException>(downloadError);
            // Completion must not also be raised once the error has been reported.
            Assert.False(completed);
        }

        [Fact]
        public void BlockBlob_Download_Async_UserCancel_StopsWithoutCompletionUntilStartedAgain()
        {
            byte[] blobBytes = new byte[5 * 1024 * 1024];
            NXHostContainer("nxview-cancel").GetBlockBlobReference("nxview_v20.3.15.zip").UploadFromByteArray(blobBytes, 0, blobBytes.Length);
            NX_Azure nxAzure = NXConnect();
            int progressCount = 0;
            ManualResetEvent progressed = new ManualResetEvent(false);
            bool completed = false;
            // Setting isUserCanceled_DownloadOperation on the first progress report should stop
            // the download after that range.
            NX_Azure.NXAzureBlobDownloadEventHandler cancelOnProgress = (sender, e) => { progressCount++; nxAzure.isUserCanceled_DownloadOperation = true; progressed.Set(); };
            nxAzure.NXAzureBlobDownloadEvent += cancelOnProgress;
            nxAzure.NXAzureBlobDownloadComplete_Event += (sender, e) => completed = true;

            nxAzure.NXAzure_BlockBlob_Download_Async("nxview-cancel", "nxview_v20.3.15.zip", NXTempFolder());

            Assert.True(progressed.WaitOne(60000));
            // The two-second pause gives any further progress or completion time to arrive before
            // the counts are checked.
            Thread.Sleep(2000);
            Assert.Equal(1, progressCount);
            Assert.False(completed);

            ManualResetEvent completedAgain = new ManualResetEvent(false);
            // The canceling handler is removed first, so the second start shows that a new
            // download runs to completion even though the flag was left set.
            nxAzure.NXAzureBlobDownloadEvent -= cancelOnProgress;
            nxAzure.NXAzureBlobDownloadComplete_Event += (sender, e) => completedAgain.Set();
            nxAzure.NXAzure_BlockBlob_Download_Async("nxview-cancel", "nxview_v20.3.15.zip", NXTempFolder());
            Assert.True(completedAgain.WaitOne(60000));
        }

        [Fact]
        public void DownloadFile_WritesTheNXViewBlobToThePath()
        {
            NXHostContainer("nxview-file", "nxview_v20.3.15.zip");
            NX_Azure nxAzure = NXConnect();
            nxAzure.nxCloudStorageContainerName_NXView = "nxview-file";
            string downLoadPath = Path.Combine(NXTempFolder(), "nxview_v20.3.15.zip");

            // Unlike the async download, this call takes no container argument and reads the
            // nxView container property.
            nxAzure.NXAzure_DownloadFile("nxview_v20.3.15.zip", downLoadPath);

            Assert.Equal("nxview_v20.3.15.zip", File.ReadAllText(downLoadPath));
        }

        [Fact]
        public void MSI_StartProcess_ZipAndFolder_ReplacesTheOldInstallerAndStartsIt()
        {
            string folder = NXTempFolder();
            string zipFilename = NXInstallerZip(folder);
            // Older copies are put in place first. The .ran file can only come from running the
            // unpacked program, so it shows the older .msi text file was replaced before the
            // start, and Setup.exe is expected to be gone.
            File.WriteAllText(Path.Combine(folder, "nxview_v20.3.15.msi"), "older installer");
            File.WriteAllText(Path.Combine(folder, "Setup.exe"), "older setup");

            NXConnect().NXMSI_StartProcess(zipFilename, folder);

            Assert.True(NXWaitForFile(Path.Combine(folder, "nxview_v20.3.15.ran")));
            Assert.False(File.Exists(Path.Combine(folder, "Setup.exe")));
        }

        [Fact]
        public void MSI_StartProcess_ExtractToPath_StartsTheNamedMSI()
        {
            string zipFilename = NXInstallerZip(NXTempFolder());
            string extractToPath = NXTempFolder();

            // This overload takes the extract folder first, then the zip, then the full path of
            // the MSI to start, an order different from the two-argument form.
            NXConnect().NXMSI_StartProcess(extractToPath, zipFilename, Path.Combine(extractToPath, "nxview_v20.3.15.msi"));

            Assert.True(NXWaitForFile(Path.Combine(extractToPath, "nxview_v20.3.15.ran")));
        }

        [Fact]
        public void CleanupCloudFiles_DeletesOnlyTheInstallers()
        {
            string folder = NXTempFolder();
            // Only the installer-named .msi and .zip and setup.exe should go. other.zip surviving
            // shows that not every zip is deleted.
            foreach (string filename in new[] { "nxview_v20.3.15.msi", "nxview_v20.3.15.zip", "setup.exe", "nxsettings.xml", "other.zip" })
            {
                File.WriteAllText(Path.Combine(folder, filename), filename);
            }

            NXConnect().NXCleanupCloudFiles(folder);

            // The names are sorted because Directory.GetFiles does not promise any order.
            Assert.Equal(new[] { "nxsettings.xml", "other.zip" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void PingHost_AnswersTrueOrFalseWithoutThrowing()
        {
            // Pinging needs no account settings, so a plain NX_Azure is used.
            NX_Azure nxAzure = new NX_Azure();
            Assert.True(nxAzure.NXPingHost("127.0.0.1"));
            // The reserved .invalid domain never resolves, so this checks that a failed lookup
            // gives false instead of an exception.
            Assert.False(nxAzure.NXPingHost("no-such-host.invalid"));
        }
    }
}
