using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
                Log.Write("Exception : " + e.Message);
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
                if (certificate.GetCertHashString() == CertificateHashString && IsSignatureValid(filePath))
                { // Checks if it is signed with the expected certificate and the signature matches the file.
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

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll")]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Verifies the file's Authenticode signature (WINTRUST_ACTION_GENERIC_VERIFY_V2), so an
        /// altered file that kept its signature block is not trusted.
        /// </summary>
        private static bool IsSignatureValid(string filePath)
        {
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = filePath };
            var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2, // WTD_UI_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = fileInfoPointer
                };
                var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPointer);
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }

        private void LaunchDriverInstaller()
        {
            Log.Write("(+)");

            try
            {
                var path = ApplicationData.Current.LocalFolder.Path;
                using Process process = new Process()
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
                Log.Write("Exception : " + e.Message);
            }
        }
    }
}
