/*
 * Checks how BootSTM32_Class_Comm builds the flash loader's command lines and runs them, either
 * blocking with a time limit or in the background with the answer left in resultString.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LibBootSTM32;
using Xunit;

// The flash loader runs through the stand-ins of cmd and STMFlashLoader.exe, in the working directory.
public class BootSTM32Tests : IDisposable
{
    /// <summary>
    /// xUnit disposes each test's instance after that test, so deleting these files here keeps one
    /// test's port and firmware from reaching the next.
    /// </summary>
    public void Dispose()
    {
        File.Delete("COM7");
        File.Delete("fw v2.hex");
    }

    [Fact]
    public void ParseCommandLineStringFlashesTheFileAtFullSpeed()
    {
        // Range(0, 380) gives 0 to 379, so the list after "--sec 380" names exactly 380 sectors.
        string sectors = string.Join(" ", Enumerable.Range(0, 380));

        // The port name COM12 becomes "--pn 12", and the quotes passed with the file name reach
        // --fn unchanged.
        Assert.Equal("BootSTM\\STMFlashLoader.exe -c --pn 12 --br 115200 --pr EVEN  -i STM32L0_x3_x2_x1_64K -e --sec 380 " + sectors + " -d --o --fn \"fw v2.hex\" --v -r --a 08000000",
            new BootSTM32_Class_Comm().parseCommandLineString("COM12", "\"fw v2.hex\""));
    }

    [Fact]
    public void ParseCancelAndTestBootRunAt57600WithTimeoutOnlyInTheTest()
    {
        var boot = new BootSTM32_Class_Comm();

        Assert.Equal("BootSTM\\STMFlashLoader.exe -c --pn 7 --br 57600 --pr EVEN  -i STM32L0_x3_x2_x1_64K -r --a 08000000", boot.parseCommandLineCancelBoot("COM7"));
        // Only the test-boot line fills the gap after "--pr EVEN" with "--to 500".
        Assert.Equal("BootSTM\\STMFlashLoader.exe -c --pn 7 --br 57600 --pr EVEN --to 500 -i STM32L0_x3_x2_x1_64K -r --a 08000000", boot.parseCommandLineTestBoot("COM7"));
    }

    [Fact]
    public void ExcuteTestingBootSucceedsOnlyOnAPortThatIsThere()
    {
        File.WriteAllText("COM7", "");
        var boot = new BootSTM32_Class_Comm();

        Assert.Equal("Complete with success.", boot.excuteTestingBoot("COM7"));
        Assert.Equal("Complete with error 1", boot.excuteTestingBoot("COM404"));
    }

    [Fact]
    public void ExecuteCommandAsyncFlashesAndLeavesItsAnswerInResultString()
    {
        File.WriteAllText("COM7", "");
        File.WriteAllText("fw v2.hex", ":00000001FF\n");
        var boot = new BootSTM32_Class_Comm();

        boot.ExecuteCommandAsync(boot.parseCommandLineString("COM7", "fw v2.hex"));
        // Polls every 50 ms for up to 10 s (200 rounds), because resultString stays null until the
        // background run ends.
        for (int i = 0; i < 200 && boot.resultString == null; i++)
            Thread.Sleep(50);

        Assert.Equal("Complete with success.", boot.resultString);
    }

    [Fact]
    public void ExecuteCommandThatOutlastsItsTimeoutAnswersTimeout()
    {
        Assert.Equal("Timeout 2min", BootSTM32_Class_Comm.ExecuteCommand("sleep 2", 100));
    }
}
