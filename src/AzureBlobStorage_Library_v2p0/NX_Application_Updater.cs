/*
 * Unpacks a zip into a folder and reports any failure as false, keeping the exception's message in
 * errorState_Message instead of throwing.
 */
using System;
using System.IO.Compression;

namespace NX_Azure
{
    // Unpacks the downloaded installer zip before its MSI is started
    public class NX_Application_Updater
    {
        public string errorState_Message { get; set; }

        public bool ZipExtractToDirectory(string zipFilename, string extractToPath)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipFilename, extractToPath);
            }
            catch (Exception ex)
            {
                // A later successful call does not clear this message.
                errorState_Message = ex.Message;
                return false;
            }
            return true;
        }
    }
}
