// Stand-in for Windows Installer running an MSI: these machines have no Windows Installer, and Mono starts
// a managed .exe whatever its name, so this program is zipped as the installer's .msi. Started, it records
// that it ran in a file beside itself (nxview_v20.3.15.msi -> nxview_v20.3.15.ran). It installs nothing.
using System;
using System.IO;
using System.Reflection;

namespace NX_Azure
{
    public class NX_MsiStandIn
    {
        public static void Main(string[] args)
        {
            string msiFilenamePath = Assembly.GetEntryAssembly().Location;
            File.WriteAllText(Path.ChangeExtension(msiFilenamePath, ".ran"), "started " + msiFilenamePath + " at " + DateTime.Now + "\n");
        }
    }
}
