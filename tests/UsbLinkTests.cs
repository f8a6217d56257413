using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quavilor.SecondScreen.Usb;
using Stubs;
using Xunit;

public class UsbLinkTests : IDisposable
{
    /// <summary>
    /// These are the nine ports that SecondScreenUsb.OpenConnections opens; the tests sort the
    /// reported ports because their order is not checked.
    /// </summary>
    private static readonly int[] StreamingPorts = { 7236, 7250, 7260, 19000, 19001, 25030, 50000, 50001, 50002 };

    private const string MtpTablet = "Tab A";
    private const string MtpSuid = "SUID-A";
    private const string SerialTablet = "Tab B";
    private const string SerialSuid = "SUID-B";
    private const string SerialInstanceId = @"USB\VID_04E8&PID_6860\R52W10BBBBB";

    public UsbLinkTests()
    {
        Assert.True(Tablets.PlugIn(MtpTablet, @"USB\VID_04E8&PID_6860\R52W10AAAAA", MtpSuid,
            @"\\?\USB#VID_04E8&PID_6860#6&2A3B4C5D&0&0000#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", "R52W10AAAAA", "QT-710"));
        Assert.True(Tablets.PlugIn(SerialTablet, SerialInstanceId, SerialSuid,
            @"\\?\USB#VID_04E8&PID_6860#R52W10BBBBB#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", "R52W10BBBBB", "QT-810"));
    }

    public void Dispose()
    {
        SecondScreenUsb.CloseUsb();
        Tablets.Unplug(MtpSuid);
        Tablets.Unplug(SerialSuid);
        UsbMtp.CurrentMtpDevices.Clear();
    }

    /// <summary>
    /// The path's third segment holds 2a3b4c5d, the same id as Tab A's device path, so GetPartialId
    /// gives 2A3B4C5D for both.
    /// </summary>
    private static void AddMtpEntry()
    {
        UsbMtp.CurrentMtpDevices.Add(new UsbDevice(MtpTablet, "QT-710",
            @"\\?\USB#VID_04E8&PID_6860&MS_COMP_MTP#6&2a3b4c5d&0&0000#{6ac27878-a6fa-4155-ba85-f98f491d4f33}", 1));
    }

    /// <summary>
    /// Removal notices arrive on another thread, so this polls every 20 ms for up to five seconds
    /// before asserting.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < 5000)
        {
            Thread.Sleep(20);
        }

        Assert.True(condition());
    }

    [Fact]
    public async Task OpenUsbByMtpEntryOpensTheTabletAndItsNinePorts()
    {
        AddMtpEntry();
        var dexPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "QuavilorDeX");
        // A copy of /bin/sleep runs under the name QuavilorDeX, and the test then requires that
        // OpenUsb has ended it within five seconds.
        File.Copy("/bin/sleep", dexPath);
        using var dex = Process.Start(dexPath, "60");

        await SecondScreenUsb.OpenUsb(MtpTablet, "Spare");

        Assert.True(dex.WaitForExit(5000));
        Assert.Equal(MtpTablet, SecondScreenUsb.OpenedDeviceName);
        Assert.Equal(MtpSuid, ConnectivityWrapper.Current.OpenedDeviceSuid);
        Assert.Equal(StreamingPorts, Tablets.Opened().Ports.OrderBy(x => x));
    }

    [Fact]
    public async Task OpenUsbFindsTheSpareNameBySerialNumberWithoutMtpEntry()
    {
        await SecondScreenUsb.OpenUsb("Nothing", SerialTablet);

        Assert.Equal(SerialSuid, ConnectivityWrapper.Current.OpenedDeviceSuid);
        Assert.Equal(StreamingPorts, Tablets.Opened().Ports.OrderBy(x => x));
    }

    [Fact]
    public async Task OpenUsbOpensNothingWithoutMatchAndDoesNotReopenTheOpenName()
    {
        await SecondScreenUsb.OpenUsb("Nothing", "None");
        // Neither name matches, so not even the stack stays open.
        Assert.Equal((0, 0), (Tablets.Opened().Ports.Length, Tablets.Opened().Stacks));
        Assert.False(ConnectivityWrapper.Current.IsDeviceOpened);

        AddMtpEntry();
        await SecondScreenUsb.OpenUsb(MtpTablet, null);
        ConnectivityWrapper.Current.CloseConnection(7236);
        await SecondScreenUsb.OpenUsb("Other", MtpTablet);
        // One port was closed and eight remain, so passing the already opened name as the spare
        // did not open the tablet again.
        Assert.Equal(8, Tablets.Opened().Ports.Length);
    }

    [Fact]
    public async Task CloseUsbLeavesNoConnectionDeviceOrStackOpen()
    {
        AddMtpEntry();
        await SecondScreenUsb.OpenUsb(MtpTablet, null);

        SecondScreenUsb.CloseUsb();

        Assert.Equal((0, 0, 0), (Tablets.Opened().Ports.Length, Tablets.Opened().Devices, Tablets.Opened().Stacks));
        Assert.False(ConnectivityWrapper.Current.IsDeviceOpened);
    }

    [Fact]
    public async Task UnplugClosesTheOpenedTabletThenTheStackWithTheLastOne()
    {
        AddMtpEntry();
        await SecondScreenUsb.OpenUsb(MtpTablet, null);

        Assert.True(Tablets.Unplug(MtpSuid));
        WaitFor(() => !ConnectivityWrapper.Current.IsDeviceOpened);
        // The stack stays open while Tab B is still plugged in; unplugging Tab B as well closes
        // the stack.
        Assert.Equal((0, 0, 1), (Tablets.Opened().Ports.Length, Tablets.Opened().Devices, Tablets.Opened().Stacks));

        Assert.True(Tablets.Unplug(SerialSuid));
        WaitFor(() => Tablets.Opened().Stacks == 0);
    }

    [Fact]
    public void WrapperOpensDevicesAndClosesSinglePorts()
    {
        var wrapper = ConnectivityWrapper.Current;
        Assert.True(wrapper.OpenUsb());

        wrapper.OpenDevice();
        Assert.Equal(MtpSuid, wrapper.OpenedDeviceSuid);

        // The instance id matches regardless of case.
        wrapper.OpenDevice(SerialInstanceId.ToLower());
        Assert.Equal(SerialSuid, wrapper.OpenedDeviceSuid);

        SecondScreenUsb.OpenConnections();
        wrapper.CloseConnection(19000);
        Assert.Equal(StreamingPorts.Where(x => x != 19000), Tablets.Opened().Ports.OrderBy(x => x));

        // An unknown Suid leaves no device open, not even the one that was open before.
        wrapper.OpenDevice(new CONN_DEVICE_INFO { Suid = "SUID-UNKNOWN" });
        Assert.False(wrapper.IsDeviceOpened);
        Assert.Equal(0, Tablets.Opened().Devices);
    }

    [Fact]
    public void GetPartialIdTakesTheSecondPartOfTheThirdSegment()
    {
        // The third segment 6&2a3b4c5d&0&0000 splits at & into 6, 2a3b4c5d and so on. The second
        // part comes back in upper case, and a path with no segment after the third gives an empty
        // string.
        Assert.Equal("2A3B4C5D", SecondScreenUsb.GetPartialId(@"\\?\USB#VID_04E8&PID_6860#6&2a3b4c5d&0&0000#{6ac27878}"));
        Assert.Equal(string.Empty, SecondScreenUsb.GetPartialId(@"\\?\USB#VID_04E8&PID_6860#6&2a3b4c5d"));
    }
}
