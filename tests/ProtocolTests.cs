using System;
using System.IO.Ports;
using System.Threading;
using LibCommCP210x;
using Xunit;

public class ProtocolTests
{
    [Theory]
    [InlineData("1", "2", ModulePelreza.TypeModule.Kids, ModulePelreza.TypeCertification.FCC, "Child")]
    [InlineData("0", "1", ModulePelreza.TypeModule.Guardian, ModulePelreza.TypeCertification.CE, "Guardian")]
    public void GetModuleInfoReadsTypeCertificationSerialAndVersion(string type, string certification, ModulePelreza.TypeModule expectedType, ModulePelreza.TypeCertification expectedCertification, string name)
    {
        using var module = new ModuleStandIn("COM3") { SerialBytes = new[] { "16", type, "0", certification, "200", "7" }, Version = "3", Revision = "4" };

        ModulePelreza info = new CommCP120x().getModuleInfo("COM3", 20);

        Assert.Equal(expectedType, info.type);
        Assert.Equal(expectedCertification, info.certificationType);
        // Each decimal serial byte becomes two hex digits, and the digits are joined by dashes:
        // the bytes 16,1,0,2,200,7 give "10-01-00-02-C8-07".
        Assert.Equal("10-" + type.PadLeft(2, '0') + "-00-0" + certification + "-C8-07", info.serialNumber);
        // Version "3" with revision "4" reads "3.04", because the revision is padded to two
        // digits.
        Assert.Equal("3.04", info.versionString);
        Assert.Equal(name, info.getNameType());
    }

    [Fact]
    public void GetPrimaryAndSecundaryMac()
    {
        using var module = new ModuleStandIn("COM3") { Mac1 = "00:1A:7D:DA:71:13", Mac2 = "00:1A:7D:DA:71:14" };

        Assert.Equal(new[] { "00:1A:7D:DA:71:13", "00:1A:7D:DA:71:14" }, new CommCP120x().getPrimaryAndSecundaryMac("COM3", 20));
    }

    [Fact]
    public void StartBootModeOnlyForAKnownModuleType()
    {
        using var module = new ModuleStandIn("COM3");
        var comm = new CommCP120x();

        Assert.True(comm.startBootMode("COM3", ModulePelreza.TypeModule.Kids));
        // An invalid module is refused before its port is opened: this one isn't there.
        Assert.False(comm.startBootMode("COM404", ModulePelreza.TypeModule.Invalid));
    }

    [Fact]
    public void RemovePairCommandAndStandbyModeThenFixSerialNumber()
    {
        using var module = new ModuleStandIn("COM3");
        var comm = new CommCP120x();

        Assert.True(comm.removePair("COM3"));
        Assert.True(comm.setCommandMode("COM3"));
        Assert.True(comm.setStandbyMode("COM3"));
        // Standby is asked for again after forceCloseSerial, so the call must still succeed once
        // the port has been closed from outside.
        comm.forceCloseSerial();
        Assert.True(comm.setStandbyMode("COM3"));
        // Last: it sends its frame again at once, and the second answer may come after it has closed the port.
        Assert.True(comm.fixSerialNumber("COM3", "PZ0001234"));
    }

    [Fact]
    public void UnlockSerialCommOnlyWithTheModulesPassword()
    {
        using (new ModuleStandIn("COM3") { Password = "<UNLOCK_PASSWORD>" })
            Assert.True(new CommCP120x().unlockSerialComm("COM3"));
        using (new ModuleStandIn("COM3") { Password = "another" })
            Assert.False(new CommCP120x().unlockSerialComm("COM3", 3));
    }

    [Fact]
    public void GetDiagnosisReturnsTheModulesText()
    {
        using var module = new ModuleStandIn("COM3") { Diagnosis = "GPS:OK;GSM:OK;BAT:87%" };

        Assert.True(new CommCP120x().getDiagnosis("COM3", out string diagnosis));
        Assert.Equal("GPS:OK;GSM:OK;BAT:87%", diagnosis);
    }

    [Fact]
    public void JigModeIsSentAndResentWithItsMode()
    {
        using var module = new ModuleStandIn("COM3");
        using var port = new SerialPort("COM3", 115200);
        var protocol = new CommProtocolModule();

        protocol.sendQuerySetModeJIG(port, CommProtocolModule.JIG_MODE.CHD);
        Assert.Equal(new[] { "A", "CHD" }, Response(protocol));
        // Emptying the received text lets the check after the resend pass only on a new answer.
        protocol.stringReceived = "";
        protocol.resendSetModeJIG(CommProtocolModule.JIG_MODE.CHD);
        Assert.Equal(new[] { "A", "CHD" }, Response(protocol));
        protocol.CloseSerialPort();
    }

    [Fact]
    public void GetAdcValuesOfTheCharger()
    {
        using var module = new ModuleStandIn("COM3") { AdcValues = new[] { "812", "1650", "37" } };
        using var port = new SerialPort("COM3", 115200);
        var protocol = new CommProtocolModule();

        protocol.sendQueryGetADCValuesCHR(port);
        Assert.Equal(new[] { "B", "812", "1650", "37" }, Response(protocol));
        protocol.CloseSerialPort();
    }

    [Fact]
    public void FailuresRaiseModuleCommExceptions()
    {
        // Three failures are checked here. No COM404 link exists, so opening the port fails. A
        // silent module gives no answer. "x1" isn't a number, so the serial number is refused.
        AssertFails("Can't open the serial port COM404", () => new CommCP120x().getModuleInfo("COM404", 20));
        using (new ModuleStandIn("COM3") { Silent = true })
            AssertFails("Fail getModuleInfo", () => new CommCP120x().getModuleInfo("COM3", 3));
        using (new ModuleStandIn("COM3") { SerialBytes = new[] { "x1", "1", "0", "2", "0", "7" }, Version = "3", Revision = "4" })
            AssertFails("Invalid Serial Number", () => new CommCP120x().getModuleInfo("COM3", 20));
    }

    static void AssertFails(string message, Action call)
    {
        // ThrowsAny accepts any exception type, so the type is checked afterwards by its name.
        Exception exception = Assert.ThrowsAny<Exception>(call);
        Assert.Equal("ExceptionModuleComm", exception.GetType().Name);
        Assert.Equal(message, exception.Message);
    }

    static string[] Response(CommProtocolModule protocol)
    {
        string[] response = null;
        // Tries every 20 ms for up to 2 s (100 rounds) and stops at the first complete response.
        // On a timeout, the result is whatever the last failed decode put out.
        for (int i = 0; i < 100 && !protocol.decodeMessageResponse(out response); i++)
            Thread.Sleep(20);
        return response;
    }
}
