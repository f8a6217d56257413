/*
 * Checks the driver installer against the stubs. The driver counts as installed once a service of
 * the expected name is registered. A copied driver is unpacked into the local folder, but its
 * installer is not launched, because the trust check fails.
 */
using System.IO;
using System.ServiceProcess;
using Quavilor.SecondScreen.Usb;
using Windows.Storage;
using Xunit;

public class UsbDriverInstallerTests
{
    private readonly UsbDriverInstaller installer = new UsbDriverInstaller();

    [Fact]
    public void IsUsbDriverInstalledOnceItsServiceIsRegistered()
    {
        // This holds only while no test has registered the service yet, since the stub's list is
        // static.
        Assert.False(installer.IsUsbDriverInstalled());

        ServiceController.Register("ss_conn_service2");

        Assert.True(installer.IsUsbDriverInstalled());
    }

    [Fact]
    public void CopiedDriverIsExtractedButNotLaunchedBecauseItIsNotTrusted()
    {
        var folder = ApplicationData.Current.LocalFolder.Path;
        File.Delete(Path.Combine(folder, "SecondScreenUsbDriver.zip"));
        File.Delete(Path.Combine(folder, "SecondScreenUsbDriver.exe"));

        installer.CopyUsbDriver();
        Assert.True(File.Exists(Path.Combine(folder, "SecondScreenUsbDriver.zip")));
        Assert.True(File.Exists(Path.Combine(folder, "SecondScreenUsbDriver.exe")));

        var log = LogCapture.Of(installer.InstallUsbDriver);
        Assert.Contains("[UsbDriverInstaller.IsTrustedFile] isTrusted = False", log);
        Assert.DoesNotContain("LaunchDriverInstaller", log);
    }
}
