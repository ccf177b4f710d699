/*
 * Finds CP210x USB-serial devices and runs request/reply exchanges with the attached module over
 * their COM ports at 115200 baud. Enumeration opens each device through CP210X_Class_Comm, reads
 * its IDs and strings, and matches a COM port name to it. Each module command opens a new
 * SerialPort into privateSP and hands it to a fresh CommProtocolModule, which sends the frame. The
 * command then polls in 100 ms steps for the reply, resends it periodically, and closes the port.
 * CommProtocolModule keeps its port, buffer and flag in static fields, so a new instance can read
 * the reply collected by another, and only one exchange can run at a time.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace LibCommCP210x
{
    public class CommCP120x
    {
        /// <summary>
        /// Replaced by each startBootMode(string) call; startBootModeIsEnded reads whichever
        /// instance is current.
        /// </summary>
        StartBootSTM32 bootSTM32 = new StartBootSTM32();

        /// <summary>
        /// Port opened by the most recent command method; forceCloseSerial closes it from outside a
        /// running exchange.
        /// </summary>
        SerialPort privateSP;

        /// <summary>
        /// Returns one CP210xDevice for each enumerated device whose reads all succeeded and whose
        /// matched port name contains "COM". A device with any failing step is left out without an
        /// error. Only a failure to read the device count throws, and the list is empty when the
        /// count is zero.
        /// </summary>
        public List<CP210xDevice> getListDevicesUSB()
        {

            uint numDevices = 0;
            ushort device_pid = 0;
            ushort device_vid = 0;
            byte bMaxPower = 0;
            byte stringLength = 0;
            string strSimpleSerial;
            // Both builders hold up to 256 characters and are reused across loop iterations;
            // stringLength is shared by the two string reads.
            StringBuilder strSerialNumber = new StringBuilder("", 256);
            StringBuilder strProductString = new StringBuilder("", 256);
            IntPtr CP210xHandle = new IntPtr();
            CP210xDevice device;
            List<CP210xDevice> devices = new List<CP210xDevice>();
            ExceptionCommCP210x ex = null;


            if (CP210X_Class_Comm.getNumDevices(ref numDevices) != CP210X_Class_Comm.CP210x_STATUS_CODES.CP210x_SUCCESS)
            {
                ex = new ExceptionCommCP210x("Fail Read numDevices");
                throw ex;
            }

            for (uint i = 0; i < numDevices; i++)
            {
                // Reset for each device so that a failure on one device does not drop the next;
                // later failures overwrite earlier ones, and only whether ex is null matters.
                ex = null;
                if (CP210X_Class_Comm.open(i, ref CP210xHandle) != CP210X_Class_Comm.CP210x_STATUS_CODES.CP210x_SUCCESS)
                {
                    ex = new ExceptionCommCP210x("Fail open Device " + i);
                }

                if (CP210X_Class_Comm.getDevicePid(CP210xHandle, ref device_pid) != CP210X_Class_Comm.CP210x_STATUS_CODES.CP210x_SUCCESS)
                {
                    ex = new ExceptionCommCP210x("Fail get Device Pid id:" + i);
                }

                // The max power value is read only as another check on the handle and is not kept.
                if (CP210X_Class_Comm.getGetMaxPower(CP210xHandle, ref bMaxPower) != CP210X_Class_Comm.CP210x_STATUS_CODES.CP210x_SUCCESS)
                {
                    ex = new ExceptionCommCP210x("Fail get Device Vid id:" + i);
                }

                if (CP210X_Class_Comm.getDeviceVid(CP210xHandle, ref device_vid) != CP210X_Class_Comm.CP210x_STATUS_CODES.CP210x_SUCCESS)
                {
                    ex = new ExceptionCommCP210x("Fail get Device Vid id:" + i);
                }

                if (CP210X_Class_Comm.getDeviceProductString(CP210xHandle, strProductString, ref stringLength, false) != CP210X_Class_Comm.CP210x_STATUS_CODES.CP210x_SUCCESS)
                {
                    ex = new ExceptionCommCP210x("Fail get Device Product String id:" + i);
                }

                if (CP210X_Class_Comm.getDeviceSerialNumber(CP210xHandle, strSerialNumber, ref stringLength, false) != CP210X_Class_Comm.CP210x_STATUS_CODES.CP210x_SUCCESS)
                {
                    ex = new ExceptionCommCP210x("Fail get Device SerialNumber id:" + i);
                }

                // The handle is closed before the COM lookup, whatever the earlier steps returned.
                CP210X_Class_Comm.close(CP210xHandle);



                // IDs are passed as uppercase hex without padding, e.g. a PID of 0x0EA6 becomes
                // "EA6", together with the serial string read above.
                strSimpleSerial = new SelectCommPorts().ComPortName(device_vid.ToString("X"),device_pid.ToString("X"),strSerialNumber.ToString());


                // A port name that is empty or lacks "COM" marks the device as failed.
                if (strSimpleSerial.Length <= 0 || !strSimpleSerial.Contains("COM"))
                {
                    ex = new ExceptionCommCP210x("Fail get Device COM Port id:" + i);
                }
                if(ex == null)
                {
                    device = new CP210xDevice(device_pid, device_vid, strSerialNumber.ToString(), strProductString.ToString(), strSimpleSerial, i);
                    devices.Add(device);
                }

            }

            return devices;
        }


        /// <summary>
        /// waitTime counts 100 ms polls, not milliseconds. Throws ExceptionModuleComm if the port
        /// can't be opened or no reply arrives in time; getResponseGetDeviceInfo also throws it for
        /// a malformed reply.
        /// </summary>
        public ModulePelreza getModuleInfo(string serialCom, int waitTime)
        {
            privateSP = new SerialPort(serialCom, 115200);
            try
            {
                if (!privateSP.IsOpen)
                    privateSP.Open();
            }
            catch (Exception ex)
            {
                ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port " + serialCom, ex);
                throw exceptionComm;
            }

            CommProtocolModule commProtocol = new CommProtocolModule();
            commProtocol.sendQueryGetDeviceInfo(privateSP);
            int count = 0;
            // Trace with waitTime 50: the loop sleeps, throws once count reaches 51 (about 5.2 s),
            // and resends at counts 20, 30, 40 and 50. The count > 10 test keeps the first resend
            // back to count 20.
            while (!commProtocol.responseIsReceived)
            {
                System.Threading.Thread.Sleep(100);
                if (count > waitTime)
                {

                    ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Fail getModuleInfo");
                    privateSP.Close();
                    throw exceptionComm;
                }
                else if (count > 10 && count % 10 == 0)
                {
                    commProtocol.resendGetDeviceInfo();
                }
                count++;
            }

            ModulePelreza tempModule = commProtocol.getResponseGetDeviceInfo();


            // Closes through the protocol object, which also detaches the receive handler from the
            // port it holds.
            commProtocol.CloseSerialPort();





            return tempModule;
        }

        /// <summary>
        /// Uses the same polling as getModuleInfo but sends the MAC query; returns fields 2 and 3
        /// of a four-field "m" reply.
        /// </summary>
        public string[] getPrimaryAndSecundaryMac(string serialCom, int waitTime)
        {
            privateSP = new SerialPort(serialCom, 115200);
            try
            {
                if (!privateSP.IsOpen)
                    privateSP.Open();
            }
            catch (Exception ex)
            {
                ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port " + serialCom, ex);
                throw exceptionComm;
            }

            CommProtocolModule commProtocol = new CommProtocolModule();
            commProtocol.sendQueryGetMac(privateSP);
            int count = 0;
            while (!commProtocol.responseIsReceived)
            {
                System.Threading.Thread.Sleep(100);
                if (count > waitTime)
                {

                    ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Fail getPrimaryAndSecundaryMac");
                    privateSP.Close();
                    throw exceptionComm;
                }
                else if (count > 10 && count % 10 == 0)
                {
                    commProtocol.resendGetMac();
                }
                count++;
            }

            // The port is closed first; decoding reads only the text already buffered, so it needs
            // no open port.
            privateSP.Close();
            string[] PrimaryAndSecundaryMac = commProtocol.getResponseGetMacInfo();

            return PrimaryAndSecundaryMac;
        }


        /// <summary>
        /// Delegates to StartBootSTM32 and polls its completion flag every 100 ms. Returns false
        /// after 11 polls (about 1.1 s) and true as soon as the flag is set.
        /// </summary>
        public bool startBootMode(string serialCom)
        {
            bootSTM32 = new StartBootSTM32();
            bootSTM32.startBootModeChild(serialCom);
            int count = 0;
            while (!bootSTM32.startBootIsEnded)
            {
                System.Threading.Thread.Sleep(100);
                count++;
                if (count > 10)
                {
                    return false;
                }
            }
            return true;
        }

        public bool startBootMode(string serialCom, ModulePelreza.TypeModule typeModule)
        {
            // Only Kids, Pets and Guardian modules are sent the boot command; any other type
            // returns false without opening the port.
            if (typeModule == ModulePelreza.TypeModule.Kids || typeModule == ModulePelreza.TypeModule.Pets || typeModule == ModulePelreza.TypeModule.Guardian)
            {
                privateSP = new SerialPort(serialCom, 115200);
                try
                {
                    if (!privateSP.IsOpen)
                        privateSP.Open();
                }
                catch (Exception ex)
                {
                    ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port " + serialCom, ex);
                    throw exceptionComm;
                }

                CommProtocolModule commProtocol = new CommProtocolModule();
                commProtocol.sendQueryStartBoot(privateSP);
                int count = 0;
                // The wait ends through decodeMessageBoot rather than the receive flag, so
                // "SoftReset" or "+b;" text without a full frame also ends it. The limit count >
                // 100 gives about 10 s before the method throws.
                while (!commProtocol.decodeMessageBoot())
                {
                    System.Threading.Thread.Sleep(100);
                    if (count > 100)
                    {

                        ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Fail startBootMode");
                        privateSP.Close();
                        throw exceptionComm;
                    }
                    else if (count > 10 && count % 10 == 0)
                    {
                        commProtocol.resendStartBoot();
                    }
                    count++;
                }

                privateSP.Close();
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Unlike the other commands, a timeout here returns false instead of throwing. The timeout
        /// is about 5 s (count &gt; 50), with resends at counts 20, 30, 40 and 50.
        /// </summary>
        public bool removePair(string serialCom)
        {
            privateSP = new SerialPort(serialCom, 115200);
            try
            {
                if (!privateSP.IsOpen)
                    privateSP.Open();
            }
            catch (Exception ex)
            {
                ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port " + serialCom, ex);
                throw exceptionComm;
            }

            CommProtocolModule commProtocol = new CommProtocolModule();
            commProtocol.sendQueryRemovePair(privateSP);
            int count = 0;
            while (!commProtocol.responseIsReceived)
            {
                System.Threading.Thread.Sleep(100);
                if (count > 50)
                {
                    privateSP.Close();
                    return false;
                }
                else if (count > 10 && count % 10 == 0)
                {
                    commProtocol.resendRemovePair();
                }
                count++;
            }

            privateSP.Close();
            // A fresh CommProtocolModule reads the same static buffer, so this parses the reply
            // collected above. It throws if that reply is not a two-field "f" frame.
            return new CommProtocolModule().getResponseRemovePair();
        }

        /// <summary>
        /// Reports on the StartBootSTM32 from the latest startBootMode(string) call, or on the one
        /// created with this object if that method was never called.
        /// </summary>
        public bool startBootModeIsEnded()
        {
            if (bootSTM32 != null)
                return bootSTM32.startBootIsEnded;
                else
                    return false;
        }

        /// <summary>
        /// Works in two stages: it waits up to about 10 s for the "c" acknowledgement, then, if the
        /// mode was accepted, waits up to about 100 s for "$G" text from the module.
        /// </summary>
        public bool setCommandMode(string serialCom)
        {
            privateSP = new SerialPort(serialCom, 115200);
            try
            {
                if (!privateSP.IsOpen)
                    privateSP.Open();
            }
            catch (Exception ex)
            {
                ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port " + serialCom, ex);
                throw exceptionComm;
            }

            CommProtocolModule commProtocol = new CommProtocolModule();
            commProtocol.sendQueryCommandMode(privateSP);
            int count = 0;
            while (!commProtocol.responseIsReceived)
            {
                System.Threading.Thread.Sleep(100);
                if (count > 100)
                {

                    ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Fail setCommandMode");
                    privateSP.Close();
                    throw exceptionComm;
                }
                else if (count > 10 && count % 10 == 0)
                {
                    commProtocol.resendCommandMode();
                }
                count++;
            }

            // Reply "1" or "0" counts as accepted. Any other status in a two-field "c" reply
            // yields false and skips the "$G" wait.
            bool setted = new CommProtocolModule().getResponseCommandMode();
            if (setted)
            {
                // Clearing the shared buffer drops the acknowledgement, so only text that arrives
                // afterwards is searched for "$G"; the receive handler keeps appending to the
                // buffer.
                commProtocol.stringReceived = "";
                count = 0;
                while (!commProtocol.stringReceived.Contains("$G"))
                {
                    System.Threading.Thread.Sleep(100);
                    if (count > 1000)
                    {

                        ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Fail setCommandMode get $G");
                        privateSP.Close();
                        throw exceptionComm;
                    }
                    count++;
                }

            }


            commProtocol.CloseSerialPort();

            return setted;
        }

        /// <summary>
        /// Follows the same pattern with the "s" command. Returns true only for a two-field "s"
        /// reply whose second field is "1".
        /// </summary>
        public bool setStandbyMode(string serialCom)
        {
            privateSP = new SerialPort(serialCom, 115200);
            try
            {
                if (!privateSP.IsOpen)
                    privateSP.Open();
            }
            catch (Exception ex)
            {
                ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port " + serialCom, ex);
                throw exceptionComm;
            }

            CommProtocolModule commProtocol = new CommProtocolModule();
            commProtocol.sendQuerySetStandby(privateSP);
            int count = 0;
            while (!commProtocol.responseIsReceived)
            {
                System.Threading.Thread.Sleep(100);
                if (count > 100)
                {

                    ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Fail setStandbyMode");
                    privateSP.Close();
                    throw exceptionComm;
                }
                else if (count > 10 && count % 10 == 0)
                {
                    commProtocol.resendSetStandby();
                }
                count++;
            }

            privateSP.Close();
            bool setted = new CommProtocolModule().getResponseSetStandby();
            return setted;
        }

        /// <summary>
        /// Every exception is swallowed, including the one raised when no command has yet created
        /// privateSP.
        /// </summary>
        public void forceCloseSerial()
        {
            try
            {
                privateSP.Close();
            }
            catch (Exception exa) { 
            }
        }


        /// <summary>
        /// Writes serialNum into the module as "+d;&lt;serialNum&gt;#\r\n". Reports whether a frame
        /// comes back whose first field is "d" and which has at least two fields.
        /// </summary>
        public bool fixSerialNumber(string portCOM, string serialNum)
        {
            privateSP = new SerialPort(portCOM, 115200);
            try
            {
                if (!privateSP.IsOpen)
                    privateSP.Open();
            }
            catch (Exception ex)
            {
                ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port ", ex);
                throw exceptionComm;
            }

            CommProtocolModule commProtocol = new CommProtocolModule();
            commProtocol.sendQuerySaveSerial(privateSP, serialNum);
            int count = 0;
            string[] responseRCV = null;
            // Loop trace: the loop decodes first, then sleeps. Counts 0, 5, ..., 50 resend, so one
            // resend goes out right after the first send. Other counts below 50 just wait, and
            // count 51 breaks, about 5.2 s in all.
            while (responseRCV == null)
            {
                bool decodeOk = commProtocol.decodeMessageResponse(out responseRCV);
                System.Threading.Thread.Sleep(100);
                if (count%5 == 0)
                {
                    commProtocol.sendQuerySaveSerial(privateSP, serialNum);
                }else if (count < 50)
                {
                    //Wait a little bit more
                }else
                {
                 
                    break;
                }
 
                count++;
            }

            privateSP.Close();
            // responseRCV stays null after a timeout, and the null check turns that into false.
            if (responseRCV != null && responseRCV.Length >1 && responseRCV[0].Equals("d"))
            {
                return true;
            }
            else { 
                return false;
            }
            
        }

        public bool unlockSerialComm(string portCOM) {
            // Defaults to 100 polls.
            return unlockSerialComm(portCOM, 100);
        }
        /// <summary>
        /// Sends the unlock frame, which carries the fixed password, and returns true for a reply
        /// whose first field is "z" and which has at least two fields. The loop works like the one
        /// in fixSerialNumber, with waitTime in place of 50: with 100 it resends at every multiple
        /// of 5 up to 100 and breaks at 101.
        /// </summary>
        public bool unlockSerialComm(string portCOM,int waitTime )
        {
            privateSP = new SerialPort(portCOM, 115200);
            try
            {
                if (!privateSP.IsOpen)
                    privateSP.Open();
            }
            catch (Exception ex)
            {
                ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port ", ex);
                throw exceptionComm;
            }

            CommProtocolModule commProtocol = new CommProtocolModule();
            commProtocol.sendQueryUnlockSerialComm(privateSP);
            int count = 0;
            string[] responseRCV = null;
            while (responseRCV == null)
            {
                bool decodeOk = commProtocol.decodeMessageResponse(out responseRCV);
                System.Threading.Thread.Sleep(100);
                if (count % 5 == 0)
                {
                    commProtocol.sendQueryUnlockSerialComm(privateSP);
                }
                else if (count < waitTime)
                {
                    //Wait a little bit more
                }
                else
                {

                    break;
                }

                count++;
            }

            privateSP.Close();

           
            if (responseRCV != null && responseRCV.Length > 1 && responseRCV[0].Equals("z"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// strDiagnosis receives the text between the diagnosis start and end frames (see
        /// decodeGetDiagnosis). On a timeout of about 10 s, the port is closed and false is
        /// returned, leaving strDiagnosis empty.
        /// </summary>
        public bool getDiagnosis(string serialCom, out string strDiagnosis) {
            strDiagnosis = "";
            bool diagnosisOk = false;
            privateSP = new SerialPort(serialCom, 115200);
            try
            {
                if (!privateSP.IsOpen)
                    privateSP.Open();
            }
            catch (Exception ex)
            {
                ExceptionModuleComm exceptionComm = new ExceptionModuleComm("Can't open the serial port " + serialCom, ex);
                throw exceptionComm;
            }

            CommProtocolModule commProtocol = new CommProtocolModule();
            commProtocol.sendQueryGetDiagnosis(privateSP);
            int count = 0;

            // The assignment inside the condition keeps the last decode result, which is true
            // whenever the loop exits normally.
            while (!(diagnosisOk = commProtocol.decodeGetDiagnosis(out strDiagnosis)))
            {
                System.Threading.Thread.Sleep(100);
                if (count > 100)
                {
                    commProtocol.CloseSerialPort();
                    return false;
                }
                else if (count > 10 && count % 10 == 0)
                {
                    commProtocol.resendGetDiagnosis();
                }
                count++;
            }

            commProtocol.CloseSerialPort();
            return diagnosisOk;
        }
    }
}
