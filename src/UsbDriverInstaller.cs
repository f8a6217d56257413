using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Windows.Storage;

#if WIN_RT
namespace Quavilor.SecondScreen.Usb
#else
using Quavilor.SecondScreen.Diagnostics;
namespace Quavilor.SecondScreen.Usb
#endif
{
    /// <summary>
    /// This class installs usb driver.
    /// </summary>
    public class UsbDriverInstaller
    {
        private const string SecondScreenUsbDriverZipFileName = "SecondScreenUsbDriver.zip";
        private const string SecondScreenUsbDriverFileName = "SecondScreenUsbDriver.exe";
        private const string CertificateHashString = "534C610466BA5B95873523C4893024B2574DDF9B";

        /// <summary>
        /// Checks if the driver is installed or not.
        /// </summary>
        public bool IsUsbDriverInstalled()
        {
            Log.Write("(+)");

            var isInstalled = ServiceController.GetServices().Any(x => x.ServiceName == "ss_conn_service2");
            Log.Write("isInstalled = " + isInstalled);

            return isInstalled;
        }

        /// <summary>
        /// Launches the driver installer application.
        /// </summary>
        public void InstallUsbDriver()
        {
            Log.Write("(+)");

            if (IsTrustedFile() == false)
            {
                return;
            }

            LaunchDriverInstaller();
        }

        /// <summary>
        /// Copies the driver installer application.
        /// </summary>
        public void CopyUsbDriver()
        {
            Log.Write("(+)");

            try
            {
                var sourceFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SecondScreenUsbDriverZipFileName);
                var destFile = Path.Combine(ApplicationData.Current.LocalFolder.Path, SecondScreenUsbDriverZipFileName);
                Log.Write("sourceFile = " + sourceFile);
                Log.Write("destFile = " + destFile);

                File.Copy(sourceFile, destFile, true);
                Compression.ExtractFile(destFile, ApplicationData.Current.LocalFolder.Path, true);
            }
            catch (Exception e)
            {
                Log.Write("Excpetion : " + e.Message);
            }
        }

        private bool IsTrustedFile()
        {
            Log.Write("(+)");

            bool isTrusted = false;
            try
            {
                var filePath = Path.Combine(ApplicationData.Current.LocalFolder.Path, SecondScreenUsbDriverFileName);
                var certificate = X509Certificate.CreateFromSignedFile(filePath);
                if (certificate.GetCertHashString() == CertificateHashString)
                { // Checks if it is signed with the expected certificate.
                    isTrusted = true;
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e.Message);
            }

            Log.Write("isTrusted = " + isTrusted);
            return isTrusted;
        }

        private void LaunchDriverInstaller()
        {
            Log.Write("(+)");

            try
            {
                var path = ApplicationData.Current.LocalFolder.Path;
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        WorkingDirectory = path,
                        FileName = SecondScreenUsbDriverFileName
                    }
                };

                process.Start();
            }
            catch (Exception e)
            {
                Log.Write("Excpetion : " + e.Message);
            }
        }
    }
}
