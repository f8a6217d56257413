/*
 * Checks that ToString gives the USB switch as JSON, 1 for true and 0 for false.
 */
using Quavilor.SecondScreen.Usb;
using Xunit;

public class UsbConfigurationTests
{
    [Fact]
    public void ToStringGivesTheUsbSwitchAsJson()
    {
        Assert.Equal("{\"USB\":1}", new UsbConfiguration(true).ToString());
        Assert.Equal("{\"USB\":0}", new UsbConfiguration(false).ToString());
    }
}
