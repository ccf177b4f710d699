/*
 * Builds command lines for the STMFlashLoader.exe tool aimed at an STM32L0 target on a serial
 * port, and runs them through cmd, turning the exit status into a status string. The flashing line
 * erases, downloads, verifies and runs from 08000000. The cancel and test lines only connect and
 * run. excuteTestingBoot runs the test line synchronously. ExecuteCommandAsync runs any line on a
 * background thread and leaves the outcome in resultString, which stays null until that run
 * finishes, so callers poll it.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace LibBootSTM32
{
    public class BootSTM32_Class_Comm
    {
        public string _resultString;
        public String resultString
        {
            get { return _resultString; }
            set { _resultString = value; }
        }
        /// <summary>
        /// Waits at most 1000 ms for the tool and returns the status text from ExecuteCommand.
        /// </summary>
        public String excuteTestingBoot(String SerialPort)
        {
            string command = parseCommandLineTestBoot(SerialPort);
            return ExecuteCommand(command, 1000);
        }

        /// <summary>
        /// Exit code 0 gives the success text and any other code is appended to the error text. If
        /// the process is still running at the timeout, its main window is asked to close and the
        /// timeout text is returned. Any exception comes back as its message string rather than
        /// being thrown.
        /// </summary>
        public static String ExecuteCommand(Object command, int timeout)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo procStartInfo = 
                    new System.Diagnostics.ProcessStartInfo("cmd", "/c " + command);
                procStartInfo.CreateNoWindow = true;

                System.Diagnostics.Process process = new System.Diagnostics.Process();

                process.StartInfo = procStartInfo;

                process.Start();
                string strOutput = "";

                if (process.WaitForExit(timeout))
                {
                    if (process.ExitCode != 0)
                        strOutput = "Complete with error " + process.ExitCode.ToString();
                    else
                        strOutput = "Complete with success.";
                    process.Close();
                }
                else
                {
                    process.CloseMainWindow();
                    strOutput = "Timeout 2min";
                }
                return strOutput;
            }
            catch (Exception objException)
            {
                return objException.Message;
            }
        }

        public void ExecuteCommandAsync(String command)
        {
            try
            {
                // Cleared first so a poller can tell a pending run from the result of an earlier
                // one.
                resultString = null;
                // Allows up to 120000 ms, so a long flash run can finish.
                Thread thread = new Thread(() => resultString = ExecuteCommand(command, 120000));
                thread.IsBackground = true;
                thread.Start();
            }
            catch (System.Threading.ThreadStartException) {}
            catch (System.Threading.ThreadAbortException) {}
            catch (Exception) {}
        }

        private static string portNumber(string serialPort)
        {
            // Drops the first three characters and keeps only digits, so "COM12" gives "12". An
            // input shorter than three characters makes Remove throw.
            string port = serialPort.Remove(0, 3);
            string digits = "";
            foreach (char ch in port)
            {
                if (char.IsDigit(ch))
                    digits += ch;
            }
            return digits;
        }

        public string parseCommandLineString(string serialPort, string fileName)
        {
            string commandLine = "BootSTM\\STMFlashLoader.exe ";

            commandLine = commandLine + "-c --pn " + portNumber(serialPort) + " --br 115200 --pr EVEN  ";

            commandLine += "-i STM32L0_x3_x2_x1_64K ";

            // The erase list names every sector from 0 to 379, so 380 numbers follow the count.
            uint sec = 380; uint startSec = 0;
            commandLine = commandLine + "-e --sec " + sec.ToString() + " ";
            for (uint i = startSec; i < sec; i++)
            {
                commandLine = commandLine + i.ToString() + " ";
            }

            // Quotes are stripped so the path stays one quoted argument. A null name yields an
            // empty pair of quotes.
            commandLine = commandLine + "-d --o --fn \"" + (fileName == null ? null : fileName.Replace("\"", "")) + "\" --v ";

            commandLine += "-r --a 08000000";

            return commandLine;
        }

        public string parseCommandLineCancelBoot(string serialPort)
        {
            string commandLine = "BootSTM\\STMFlashLoader.exe ";

            commandLine = commandLine + "-c --pn " + portNumber(serialPort) + " --br 57600 --pr EVEN  ";

            commandLine += "-i STM32L0_x3_x2_x1_64K ";

            commandLine += "-r --a 08000000";

            return commandLine;
        }

        public string parseCommandLineTestBoot(string serialPort)
        {
            string commandLine = "BootSTM\\STMFlashLoader.exe ";
            commandLine = commandLine + "-c --pn " + portNumber(serialPort) + " --br 57600 --pr EVEN --to 500 ";
            commandLine += "-i STM32L0_x3_x2_x1_64K ";
            commandLine += "-r --a 08000000";

            return commandLine;
        }
    }
}
