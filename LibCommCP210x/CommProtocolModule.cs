/*
 * Builds and parses the text frames exchanged with the module over a serial port. Each request is
 * '+', a one-letter command, optional ';'-separated data, then "#\r\n". A sendQuery method stores
 * the port, subscribes a DataReceived handler, clears the reply state and writes the frame; the
 * handler appends incoming text to a buffer and sets a flag on '#'. Callers poll that flag or a
 * decode method and call resend methods for retries. They then call a getResponse method to split
 * and check the reply, and CloseSerialPort to detach the handler and close the port. The port,
 * buffer and flag are static, so every instance shares a single exchange at a time.
 */
using System;
using System.Linq;
using System.IO.Ports;
using log4net;
using System.Reflection;

namespace LibCommCP210x
{
    public class CommProtocolModule
    {

        /// <summary>
        /// Logger for outgoing frames and received buffers, both at debug level.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger
    (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Every frame is Initiator, a one-letter command, optional data after Delimiter, then
        /// Terminator, e.g. "+a#\r\n".
        /// </summary>
        const string Initiator = "+";
        const string Terminator = "#\r\n";
        const string Delimiter = ";";
        const string cmd_GET_DEVICE_INFO = "a";
        const string cmd_START_BOOT = "b";
        const string cmd_REMOVE_PAIR = "f";
        const string cmd_SET_STANDBY_MODE = "s";
        const string cmd_SET_COMMAND_MODE = "c";
        const string cmd_SAVE_SERIAL = "d";
        const string cmd_UNLOCK_SERIAL_COM = "z";
        const string cmd_JIG_MODE = "A";
        const string cmd_GET_ADC_VALUES_CHR = "B";
        const string cmd_GET_MAC_INFO = "m";
        const string cmd_GET_DIAGNOSIS = "g";


        const string PASS_TO_UNLOCK = "<UNLOCK_PASSWORD>";

        /// <summary>
        /// Replies are split on all three characters, so a '+' or '#' inside a field also splits
        /// it.
        /// </summary>
        char[] delimiters = new char[] { ';', '+', '#' };

        /// <summary>
        /// parseMessage maps each value to one command letter.
        /// </summary>
        public enum TYPE_MESSAGE
        {
            GET_DEVICE_INFO,
            START_BOOT,
            SAVE_SERIAL,
            SET_COMMAND_MODE,
            SET_MODE_JIG,
            GET_ADC_VALUES_CHR,
            REMOVE_PAIR,
            SET_STANDBY_MODE,
            UNLOCK_SERIAL_COMM,
            GET_MAC_INFO,
            GET_DIAGNOSIS
        };




        /// <summary>
        /// The mode's name (from ToString) is sent as the data of the jig command, e.g.
        /// "+A;CHR#\r\n".
        /// </summary>
        public enum JIG_MODE
        {
            CHR,
            CHD,
            PRT
        }

        /// <summary>
        /// Static state shared by every instance: the last port passed to a sendQuery method, the
        /// text received since that send, and whether a '#' has arrived. Starting a second exchange
        /// before the first ends resets and overwrites them.
        /// </summary>
        static bool _responseIsReceived = false;
        static SerialPort privateSP;
        static string _stringReceived;

        /// <summary>
        /// Set by the receive handlers once the buffer holds '#', and cleared by each sendQuery
        /// method.
        /// </summary>
        public bool responseIsReceived
        {
            get
            {
                return _responseIsReceived;
            }
            set
            {
                _responseIsReceived = value;
            }
        }
        /// <summary>
        /// Raw text accumulated since the last send; callers may clear it to wait for text that
        /// arrives later.
        /// </summary>
        public string stringReceived
        {
            get
            {
                return _stringReceived;
            }
            set
            {
                _stringReceived = value;
            }
        }
        /// <summary>
        /// Common send pattern: remember the port for resends and closing, subscribe the receive
        /// handler, reset the flag and buffer, open the port if needed, then write. The reset comes
        /// before the write so that it cannot clear a reply. Each call adds another handler
        /// subscription to the port.
        /// </summary>
        public void sendQueryGetDeviceInfo(SerialPort sp)
        {

            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.GET_DEVICE_INFO);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        /// <summary>
        /// Writes the same frame to the port saved by the last sendQuery call, so a sendQuery
        /// method must run first.
        /// </summary>
        public void resendGetDeviceInfo()
        {
            string str = parseMessage(TYPE_MESSAGE.GET_DEVICE_INFO);
            privateSP.Write(str);
        }

        /// <summary>
        /// Accepts only a decoded frame with at least 10 fields whose first field is "a".
        /// Otherwise, or if the fields don't parse, it closes the port and throws
        /// ExceptionModuleComm.
        /// </summary>
        public ModulePelreza getResponseGetDeviceInfo()
        {
            ModulePelreza tempModule;
            string[] myArrayConverted;
            bool decodeOk = decodeMessageResponse(out myArrayConverted);
            if (decodeOk && myArrayConverted.Length >= 10)
            {
                if (myArrayConverted[0].Equals(cmd_GET_DEVICE_INFO))
                {
                    if (decodeGetDeviceInfoArray(myArrayConverted, out tempModule))
                    {
                        return tempModule;
                    }
                    else
                    {
                        this.CloseSerialPort();
                        throw new ExceptionModuleComm("Invalid Serial Number");
                    }
                }
            }

            this.CloseSerialPort();
            throw new ExceptionModuleComm("Invalid Message");
        }

        /// <summary>
        /// Field 2 selects the module type: "1" or "2" is Kids, "3" Pets, "0" or "ff" Guardian, and
        /// anything else Invalid. Field 4 selects the certification: "2" is FCC, otherwise CE.
        /// </summary>
        private bool decodeGetDeviceInfoArray(string[] tempArray, out ModulePelreza tempModule)
        {
            ModulePelreza.TypeModule typeModule;
            if (tempArray[2] == "2" || tempArray[2] == "1")
                typeModule = ModulePelreza.TypeModule.Kids;
            else if (tempArray[2] == "3")
                typeModule = ModulePelreza.TypeModule.Pets;
            else if (tempArray[2] == "0" || tempArray[2] == "ff")
                typeModule = ModulePelreza.TypeModule.Guardian;
            else
                typeModule = ModulePelreza.TypeModule.Invalid;

            ModulePelreza.TypeCertification typeCertification;
            if (tempArray[4] == "2")
                typeCertification = ModulePelreza.TypeCertification.FCC;
            else
                typeCertification = ModulePelreza.TypeCertification.CE;
            // Fields 1 through Length-4 are parsed as decimal and joined with '-' as two-digit
            // uppercase hex. With 10 fields, fields 1 to 6 such as "1","2","0","2","10","255" give
            // "01-02-00-02-0A-FF"; values above 255 give more digits, e.g. 300 becomes "12C".
            // Fields Length-3 and Length-2 become the two numeric arguments, and the last field is
            // not used. Both branches build the string the same way.
            try
            {
                string tempString = "";
                if (typeModule == ModulePelreza.TypeModule.Pets || typeModule == ModulePelreza.TypeModule.Kids)
                {
                    for (int i = 0; i < (tempArray.Length - 4); i++)
                    {
                        if (i > 0)
                            tempString += "-";
                        tempString += (uint.Parse(tempArray[i + 1])).ToString("X2");
                    }
                }
                else
                {
                    for (int i = 0; i < (tempArray.Length - 4); i++)
                    {
                        if (i > 0)
                            tempString += "-";
                        tempString += (uint.Parse(tempArray[i + 1])).ToString("X2");
                    }
                }

                tempModule = new ModulePelreza(typeModule, typeCertification, tempString, uint.Parse(tempArray[tempArray.Length - 3]), uint.Parse(tempArray[tempArray.Length - 2]));
                return true;
            }
            catch (Exception ex)
            {
                // Any parse failure, such as a non-decimal field or a value that overflows uint,
                // yields a placeholder module and false.
                tempModule = new ModulePelreza(typeModule, "00", 0, 0);
                return false;
            }
        }

        public void sendQueryStartBoot(SerialPort sp)
        {

            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.START_BOOT);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }
        /// <summary>
        /// Uses the common send pattern for the MAC query "+m#\r\n".
        /// </summary>
        internal void sendQueryGetMac(SerialPort sp)
        {
            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.GET_MAC_INFO);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        internal void resendGetMac()
        {
            string str = parseMessage(TYPE_MESSAGE.GET_MAC_INFO);
            privateSP.Write(str);
        }

        /// <summary>
        /// Needs exactly four fields with "m" first; fields 2 and 3 are returned as primary and
        /// secondary, e.g. "+m;1;AA;BB#\r\n" gives ["AA","BB"]. Field 1 is not checked.
        /// </summary>
        internal string[] getResponseGetMacInfo()
        {
            string[] myArrayConverted;
            string[] PrimaryAndSecundaryMac = new string[] { "", "" };
            bool decodeOk = decodeMessageResponse(out myArrayConverted);
            if (decodeOk && myArrayConverted.Length == 4 && myArrayConverted[0].Equals(cmd_GET_MAC_INFO))
            {
                PrimaryAndSecundaryMac[0] = myArrayConverted[2];
                PrimaryAndSecundaryMac[1] = myArrayConverted[3];
                return PrimaryAndSecundaryMac;
            }
            else
            {
                this.CloseSerialPort();
                throw new ExceptionModuleComm("Invalid Message");
            }
        }

        public void resendStartBoot()
        {
            string str = parseMessage(TYPE_MESSAGE.START_BOOT);
            privateSP.Write(str);
        }

        public void sendQueryRemovePair(SerialPort sp)
        {
            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.REMOVE_PAIR);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        public void resendRemovePair()
        {
            string str = parseMessage(TYPE_MESSAGE.REMOVE_PAIR);
            privateSP.Write(str);
        }

        public void sendQuerySetStandby(SerialPort sp)
        {
            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.SET_STANDBY_MODE);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        public void resendSetStandby()
        {
            string str = parseMessage(TYPE_MESSAGE.SET_STANDBY_MODE);
            privateSP.Write(str);
        }

        /// <summary>
        /// Runs on the port's event thread while the caller polls. It appends whatever is readable
        /// and sets the flag once a '#' appears anywhere in the buffer. Read errors are swallowed,
        /// leaving the buffer unchanged, and the caller's timeout then ends the wait.
        /// </summary>
        private static void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (privateSP.IsOpen)
            {
                try
                {
                    if (privateSP.BytesToRead > 0)
                    {

                        _stringReceived += privateSP.ReadExisting();
                        if (_stringReceived.Contains("#"))
                        {
                            _responseIsReceived = true;
                        }
                    }
                }
                catch (Exception exc)
                {

                }
            }
        }

        /// <summary>
        /// Behaves the same as Sp_DataReceived. The save-serial, ADC and unlock sends subscribe it,
        /// and the save-serial and unlock callers poll decodeMessageResponse rather than the flag.
        /// </summary>
        private static void Sp_DataReceived2(object sender, SerialDataReceivedEventArgs e)
        {
            if (privateSP.IsOpen)
            {
                try
                {
                    if (privateSP.BytesToRead > 0)
                    {

                        _stringReceived += privateSP.ReadExisting();
                        if (_stringReceived.Contains("#"))
                        {
                            _responseIsReceived = true;
                        }
                    }
                }
                catch (Exception exc)
                {

                }
            }
        }







        private string parseMessage(TYPE_MESSAGE typemessage)
        {
            return parseMessage(typemessage, "");
        }

        /// <summary>
        /// Builds the frame text for a command. Data is used only by SET_MODE_JIG and SAVE_SERIAL
        /// and is inserted as is between ';' and the terminator. Every enum value has a case, so
        /// the default only covers values cast from outside the enum.
        /// </summary>
        private string parseMessage(TYPE_MESSAGE typemessage, string Data)
        {
            string result = "";

            switch (typemessage)
            {
                case TYPE_MESSAGE.GET_DEVICE_INFO:
                    result = Initiator + cmd_GET_DEVICE_INFO + Terminator;
                    break;
                case TYPE_MESSAGE.START_BOOT:
                    result = Initiator + cmd_START_BOOT + Terminator;
                    break;
                case TYPE_MESSAGE.SET_COMMAND_MODE:
                    result = Initiator + cmd_SET_COMMAND_MODE + Terminator;
                    break;
                case TYPE_MESSAGE.SET_STANDBY_MODE:
                    result = Initiator + cmd_SET_STANDBY_MODE + Terminator;
                    break;
                case TYPE_MESSAGE.SET_MODE_JIG:
                    result = Initiator + cmd_JIG_MODE + Delimiter + Data + Terminator;
                    break;
                case TYPE_MESSAGE.GET_ADC_VALUES_CHR:
                    result = Initiator + cmd_GET_ADC_VALUES_CHR + Terminator;
                    break;

                case TYPE_MESSAGE.REMOVE_PAIR:
                    result = Initiator + cmd_REMOVE_PAIR + Terminator;
                    break;
                case TYPE_MESSAGE.SAVE_SERIAL:
                    result = Initiator + cmd_SAVE_SERIAL + Delimiter + Data + Terminator;
                    break;
                case TYPE_MESSAGE.UNLOCK_SERIAL_COMM:
                    // The unlock frame always carries the PASS_TO_UNLOCK constant; Data is ignored
                    // here.
                    result = Initiator + cmd_UNLOCK_SERIAL_COM + Delimiter + PASS_TO_UNLOCK + Terminator;
                    break;

                case TYPE_MESSAGE.GET_MAC_INFO:
                    result = Initiator + cmd_GET_MAC_INFO + Terminator;
                    break;

                case TYPE_MESSAGE.GET_DIAGNOSIS:
                    result = Initiator + cmd_GET_DIAGNOSIS + Terminator;
                    break;
                default:
                    result = "";
                    break;
            }
            // Every built frame is logged at debug level before it is returned.
            log.Debug(result);

            return result;
        }

        /// <summary>
        /// Detaches one Sp_DataReceived subscription and closes the last saved port. The
        /// getResponse methods call it before throwing, so a failed exchange does not leave the
        /// port open. It does nothing if no sendQuery call has run.
        /// </summary>
        public void CloseSerialPort()
        {
            if (privateSP != null)
            {
                privateSP.DataReceived -= new SerialDataReceivedEventHandler(Sp_DataReceived);
                privateSP.Close();
            }

        }

        /// <summary>
        /// Sends "+A;&lt;mode name&gt;#\r\n" using the common send pattern.
        /// </summary>
        public void sendQuerySetModeJIG(SerialPort sp, JIG_MODE mode)
        {
            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.SET_MODE_JIG, mode.ToString());
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        /// <summary>
        /// Returns true only for exactly the two fields "b" and "1", and false for "b" with another
        /// status. Any other reply closes the port and throws.
        /// </summary>
        internal bool getResponseStartBoot()
        {
            string[] myArrayConverted;
            bool decodeOk = decodeMessageResponse(out myArrayConverted);
            if (decodeOk && myArrayConverted.Length == 2 && myArrayConverted[0].Equals(cmd_START_BOOT))
            {
                if (myArrayConverted[1].Equals("1"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                this.CloseSerialPort();
                throw new ExceptionModuleComm("Invalid Message");
            }
        }

        internal bool getResponseRemovePair()
        {
            string[] myArrayConverted;
            bool decodeOk = decodeMessageResponse(out myArrayConverted);
            if (decodeOk && myArrayConverted.Length == 2 && myArrayConverted[0].Equals(cmd_REMOVE_PAIR))
            {
                if (myArrayConverted[1].Equals("1"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                this.CloseSerialPort();
                throw new ExceptionModuleComm("Invalid Message");
            }
        }

        /// <summary>
        /// fixSerialNumber resends by calling this method again, not through a resend method.
        /// </summary>
        internal void sendQuerySaveSerial(SerialPort sp, string serial)
        {
            privateSP = sp;
            //This will return a single char 'd' as response from module
            string str = parseMessage(TYPE_MESSAGE.SAVE_SERIAL, serial);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived2);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        /// <summary>
        /// Applies the same check as getResponseStartBoot to the "s" reply.
        /// </summary>
        internal bool getResponseSetStandby()
        {
            string[] myArrayConverted;
            bool decodeOk = decodeMessageResponse(out myArrayConverted);
            if (decodeOk && myArrayConverted.Length == 2 && myArrayConverted[0].Equals(cmd_SET_STANDBY_MODE))
            {
                if (myArrayConverted[1].Equals("1"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                this.CloseSerialPort();
                throw new ExceptionModuleComm("Invalid Message");
            }
        }

        public void resendSetModeJIG(JIG_MODE mode)
        {
            string str = parseMessage(TYPE_MESSAGE.SET_MODE_JIG, mode.ToString());
            privateSP.Write(str);
        }
        /// <summary>
        /// Subscribes Sp_DataReceived2 and leaves the reply in the shared buffer for the caller to
        /// decode.
        /// </summary>
        public void sendQueryGetADCValuesCHR(SerialPort sp)
        {
            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.GET_ADC_VALUES_CHR);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived2);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        internal void sendQueryUnlockSerialComm(SerialPort sp)
        {
            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.UNLOCK_SERIAL_COMM);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived2);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        /// <summary>
        /// Takes the text between the first '+' and the first "#\r\n" in the buffer and splits it
        /// on the delimiters, e.g. "+m;1;AA;BB#\r\n" gives ["m","1","AA","BB"]. Returns false with
        /// a null array until both markers are present. Only the first frame is read, and later
        /// frames are ignored. The terminator must come after the '+', since a negative length
        /// makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public bool decodeMessageResponse(out string[] arrayStr)
        {
            if (_stringReceived.Length > 0)
                log.Debug(_stringReceived);
            int startIndex = _stringReceived.IndexOf(Initiator);
            int endIndex = _stringReceived.IndexOf(Terminator);
            if (startIndex == -1 || endIndex == -1)
            {
                arrayStr = null;
                return false;
            }
            // Skips the '+' itself; endIndex already excludes the terminator.
            startIndex = startIndex + 1;
            arrayStr = _stringReceived.Substring(startIndex, (endIndex - startIndex)).Split(delimiters);
            return true;
        }


        /// <summary>
        /// Decides when the boot wait ends. Without a complete frame it still succeeds if the
        /// buffer contains "SoftReset" or "+b;". With a complete frame it succeeds when the first
        /// field is "b", whatever follows.
        /// </summary>
        public bool decodeMessageBoot()
        {
            if (_stringReceived.Length > 0)
                log.Debug(_stringReceived);
            int startIndex = _stringReceived.IndexOf(Initiator);
            int endIndex = _stringReceived.IndexOf(Terminator);
            if (startIndex == -1 || endIndex == -1)
            {
                if (_stringReceived.IndexOf("SoftReset") != -1)
                {
                    return true;
                }
                else if (_stringReceived.IndexOf("+b;") != -1)
                {
                    return true;
                }
                else
                {
                    string[] arrayStr = null;
                    return false;
                }
            }
            startIndex = startIndex + 1;
            string[] bootArrayStr = _stringReceived.Substring(startIndex, (endIndex - startIndex)).Split(delimiters);
            if (bootArrayStr[0] == "b")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void resendGetADCValuesCHR()
        {
            string str = parseMessage(TYPE_MESSAGE.GET_ADC_VALUES_CHR);
            privateSP.Write(str);
        }

        /// <summary>
        /// Returns the raw shared buffer, including any text before and after a frame.
        /// </summary>
        public string getLastReceivedString()
        {
            return _stringReceived;
        }

        public void sendQueryCommandMode(SerialPort sp)
        {
            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.SET_COMMAND_MODE);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        public void resendCommandMode()
        {
            string str = parseMessage(TYPE_MESSAGE.SET_COMMAND_MODE);
            privateSP.Write(str);
        }

        /// <summary>
        /// Status "1" and "0" both return true, and any other status returns false. A reply that is
        /// not two fields starting with "c" closes the port and throws.
        /// </summary>
        internal bool getResponseCommandMode()
        {
            string[] myArrayConverted;
            bool decodeOk = decodeMessageResponse(out myArrayConverted);
            if (decodeOk && myArrayConverted.Length == 2 && myArrayConverted[0].Equals(cmd_SET_COMMAND_MODE))
            {
                if (myArrayConverted[1].Equals("1") || myArrayConverted[1].Equals("0"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                this.CloseSerialPort();
                throw new ExceptionModuleComm("Invalid Message");
            }
        }

        internal void sendQueryGetDiagnosis(SerialPort sp)
        {
            privateSP = sp;
            string str = parseMessage(TYPE_MESSAGE.GET_DIAGNOSIS);
            sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            responseIsReceived = false;
            _stringReceived = "";
            if (!sp.IsOpen)
                sp.Open();
            sp.Write(str);
        }

        internal void resendGetDiagnosis()
        {
            string str = parseMessage(TYPE_MESSAGE.GET_DIAGNOSIS);
            privateSP.Write(str);
        }


        /// <summary>
        /// Expects a start frame, free text, then an end frame, e.g. "+g;0#\r\nLINE
        /// A\r\n+g;1#\r\n". The first frame must have two fields starting with "g", or its first
        /// field must contain "g0". Any other complete frame closes the port and throws.
        /// </summary>
        internal bool decodeGetDiagnosis(out string response)
        {
            response = "";
            string[] myArrayConverted;
            string strTempDecode = "";
            bool decodeOk = decodeMessageResponse(out myArrayConverted);
            if (!decodeOk)
            {
                return false;
            }

            if ((myArrayConverted.Length == 2 && myArrayConverted[0].Equals(cmd_GET_DIAGNOSIS)) || myArrayConverted[0].Contains(cmd_GET_DIAGNOSIS + "0"))
            {
                // Returns false until the end frame "+g;1#" or "+g1#" has arrived, so the caller
                // keeps polling.
                if (_stringReceived.Contains("+g;1#") || _stringReceived.Contains("+g1#"))
                {
                    // Trace on the example: "0#" is at 3, and adding 4 skips "0#\r\n" to start at
                    // 7. The rest is "LINE A\r\n+g;1#\r\n", whose "+g" is at 8; subtracting 2
                    // drops the "\r\n", so response is "LINE A".
                    int index0 = _stringReceived.IndexOf("0#") + 4;
                    strTempDecode = _stringReceived.Substring(index0);
                    int index = strTempDecode.IndexOf("+g") - 2;
                    response = strTempDecode.Substring(0, index);

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                this.CloseSerialPort();
                throw new ExceptionModuleComm("Invalid Message");
            }
        }
    }
}
