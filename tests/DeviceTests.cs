using System;
using System.IO;
using System.Linq;
using LibCommCP210x;
using Xunit;

// Runs on the stand-ins of the CP210x DLLs and of the registry, in the working directory.
public class DeviceTests : IDisposable
{
    /// <summary>
    /// Removes whatever any test may have left behind. File.Delete ignores a missing file, but
    /// Directory.Delete would throw, hence the check.
    /// </summary>
    public void Dispose()
    {
        File.Delete("CP210xDevices.txt");
        File.Delete("COM7");
        if (Directory.Exists("registry"))
            Directory.Delete("registry", true);
    }

    [Fact]
    public void GetListDevicesUSBGivesEachDeviceWithItsPort()
    {
        // Each line holds one device: VID, PID, serial number, then the product string.
        File.WriteAllText("CP210xDevices.txt", "10C4 EA60 0001 CP2102 USB to UART Bridge Controller\n10C4 EA61 0002 Pelreza JIG\n");
        // The port is looked up under the VID and PID pair, then under the serial number.
        string parameters = Path.Combine("registry", "HKEY_LOCAL_MACHINE", "SYSTEM", "CurrentControlSet", "Enum", "USB", "VID_10C4&PID_EA60", "0001", "Device Parameters");
        Directory.CreateDirectory(parameters);
        File.WriteAllText(Path.Combine(parameters, "PortName"), "COM7");

        var devices = new CommCP120x().getListDevicesUSB().Select(d => (d.PID, d.VID, d.SerialNumber, d.ProductString, d.PortCOM, d.Position));

        // The device that the registry lacks gets the library's own fallback port.
        Assert.Equal(new[] { ((ushort)0xEA60, (ushort)0x10C4, "0001", "CP2102 USB to UART Bridge Controller", "COM7", 0u), ((ushort)0xEA61, (ushort)0x10C4, "0002", "Pelreza JIG", "COM18", 1u) }, devices);

        // A device with no port is left out, and the devices after it stay.
        File.WriteAllText(Path.Combine(parameters, "PortName"), "");
        Assert.Equal(new[] { "0002" }, new CommCP120x().getListDevicesUSB().Select(d => d.SerialNumber));
    }

    [Fact]
    public void GetListDevicesUSBWithNoDeviceIsEmpty()
    {
        Assert.Empty(new CommCP120x().getListDevicesUSB());
    }

    [Fact]
    public void StartBootModePulsesGpio3OnlyOnAPortThatIsThere()
    {
        // An empty file named after the port makes that port present. COM404 has no such file.
        File.WriteAllText("COM7", "");
        var comm = new CommCP120x();

        Assert.True(comm.startBootMode("COM7"));
        Assert.True(comm.startBootModeIsEnded());
        Assert.False(comm.startBootMode("COM404"));
    }
}
