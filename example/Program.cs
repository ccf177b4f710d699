// Example: a caller of both libraries, on the stand-ins of stubs/. It attaches one stand-in device, lists the devices,
// reads the module's info and MACs, puts it into boot mode and flashes the firmware file named on its command line.
using System;
using System.IO;
using System.Threading;
using LibBootSTM32;
using LibCommCP210x;

if (args.Length != 1)
{
    Console.WriteLine("usage: Example FIRMWARE.hex");
    return 1;
}
string firmware = Path.GetFullPath(args[0]);
// The stand-ins of cmd and of the flash loader lie beside this program: work there.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

// One attached CP210x bridge, its COM port in the registry, and the module on that port.
File.WriteAllText("CP210xDevices.txt", "10C4 EA60 0001 CP2102 USB to UART Bridge Controller\n");
string parameters = Path.Combine("registry", "HKEY_LOCAL_MACHINE", "SYSTEM", "CurrentControlSet", "Enum", "USB", "VID_10C4&PID_EA60", "0001", "Device Parameters");
Directory.CreateDirectory(parameters);
File.WriteAllText(Path.Combine(parameters, "PortName"), "COM3");
using var module = new ModuleStandIn("COM3")
{
    SerialBytes = new[] { "16", "1", "0", "2", "200", "7" }, Version = "2", Revision = "5",
    Mac1 = "00:1A:7D:DA:71:13", Mac2 = "00:1A:7D:DA:71:14"
};

var comm = new CommCP120x();
foreach (CP210xDevice device in comm.getListDevicesUSB())
    Console.WriteLine($"Device {device.Position}: VID {device.VID:X4} PID {device.PID:X4} serial {device.SerialNumber} \"{device.ProductString}\" on {device.PortCOM}");

ModulePelreza info = comm.getModuleInfo("COM3", 20);
Console.WriteLine($"Module: {info.getNameType()} {info.certificationType}, serial {info.serialNumber}, firmware {info.versionString}");
string[] macs = comm.getPrimaryAndSecundaryMac("COM3", 20);
Console.WriteLine($"MACs: {macs[0]} {macs[1]}");
Console.WriteLine("Boot mode: " + comm.startBootMode("COM3", info.type));

var boot = new BootSTM32_Class_Comm();
boot.ExecuteCommandAsync(boot.parseCommandLineString("COM3", firmware));
while (boot.resultString == null)
    Thread.Sleep(100);
Console.WriteLine("Flash " + Path.GetFileName(firmware) + ": " + boot.resultString);
return 0;
