using System.Linq;
using LibBootSTM32;
using Xunit;

public class BootSTM32Tests
{
    [Fact]
    public void ParseCommandLineStringFlashesTheFileAtFullSpeed()
    {
        string sectors = string.Join(" ", Enumerable.Range(0, 380));

        Assert.Equal("BootSTM\\STMFlashLoader.exe -c --pn 12 --br 115200 --pr EVEN  -i STM32L0_x3_x2_x1_64K -e --sec 380 " + sectors + " -d --o --fn \"fw v2.hex\" --v -r --a 08000000",
            new BootSTM32_Class_Comm().parseCommandLineString("COM12", "\"fw v2.hex\""));
    }

    [Fact]
    public void ParseCancelAndTestBootRunAt57600WithTimeoutOnlyInTheTest()
    {
        var boot = new BootSTM32_Class_Comm();

        Assert.Equal("BootSTM\\STMFlashLoader.exe -c --pn 7 --br 57600 --pr EVEN  -i STM32L0_x3_x2_x1_64K -r --a 08000000", boot.parseCommandLineCancelBoot("COM7"));
        Assert.Equal("BootSTM\\STMFlashLoader.exe -c --pn 7 --br 57600 --pr EVEN --to 500 -i STM32L0_x3_x2_x1_64K -r --a 08000000", boot.parseCommandLineTestBoot("COM7"));
    }
}
