// Uses the library as the app would, playing the tablet through the stand-ins in stubs/.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Quavilor.SecondScreen.Usb;
using Stubs;
using Windows.Storage;

// Sends the library's Log lines, which go through Trace, to the console.
Trace.Listeners.Add(new ConsoleTraceListener());

const string TabletName = "Quavilor Tab";
const string Suid = "SUID-0001";
Tablets.PlugIn(TabletName, @"USB\VID_04E8&PID_6860\R52W10ABCDE", Suid,
    @"\\?\USB#VID_04E8&PID_6860#6&2A3B4C5D&0&0000#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", "R52W10ABCDE", "QT-710");
// Lists the tablet as an MTP device under the same name, so OpenUsb has a matching MTP entry for
// TabletName.
UsbMtp.CurrentMtpDevices.Add(new UsbDevice(TabletName, "QT-710",
    @"\\?\USB#VID_04E8&PID_6860&MS_COMP_MTP#6&2a3b4c5d&0&0000#{6ac27878-a6fa-4155-ba85-f98f491d4f33}", 1));

void PrintOpened(string when)
{
    var opened = Tablets.Opened();
    Console.WriteLine($"{when}: ports open [{string.Join(", ", opened.Ports)}], devices open {opened.Devices}, stacks open {opened.Stacks}");
}

// A first command-line argument replaces the tablet name, and the spare name is null.
await SecondScreenUsb.OpenUsb(args.Length > 0 ? args[0] : TabletName, null);
Console.WriteLine("OpenedDeviceName: " + (SecondScreenUsb.OpenedDeviceName ?? "(none)"));
PrintOpened("After OpenUsb");

Tablets.Unplug(Suid);
// The removal reaches the library's callback asynchronously, so this polls up to 100 times at 20
// ms, two seconds in all, for the stack to close.
for (int wait = 0; wait < 100 && Tablets.Opened().Stacks > 0; wait++)
{
    Thread.Sleep(20);
}
PrintOpened("After unplugging the tablet");
SecondScreenUsb.CloseUsb();

var installer = new UsbDriverInstaller();
Console.WriteLine("IsUsbDriverInstalled: " + installer.IsUsbDriverInstalled());
installer.CopyUsbDriver();
Console.WriteLine("Local folder: " + string.Join(", ", Directory.GetFiles(ApplicationData.Current.LocalFolder.Path)));
installer.InstallUsbDriver();
Console.WriteLine("UsbConfiguration: " + new UsbConfiguration(true));
