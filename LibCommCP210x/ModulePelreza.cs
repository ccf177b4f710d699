using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Threading;

namespace LibCommCP210x {
    // Exception class
    class ExceptionCommCP210x : Exception {
        public ExceptionCommCP210x() {
        }
        public ExceptionCommCP210x(string message)
            : base(message) {
        }
        public ExceptionCommCP210x(string message, Exception inner)
            : base(message, inner) {
        }
    }

    /// <summary>
    /// Class for CP210x DLL
    /// </summary>
    class CP210X_Class_Comm {
        // Input DLL name
        const string CP210xManu = "CP210xManufacturing.dll";
        /// <summary>
        /// writeLatch comes from the runtime DLL and the other device calls from the manufacturing
        /// DLL. Each DLL is loaded on its first call, so a missing one only fails then.
        /// </summary>
        const string CP210xRun = "CP210xRuntime.dll";
        // Return codes of the DLL calls
        internal static class CP210x_STATUS_CODES {
            /// <summary>
            /// Only success is named. Every check compares against 0 and treats all other codes
            /// alike.
            /// </summary>
            internal const int CP210x_SUCCESS = 0;
        }
        // -------------------
        // Manufacturing DLLs
        // -------------------
        // Get Number of Devices
        [DllImport(CP210xManu, EntryPoint = "CP210x_GetNumDevices")]
        internal static extern int getNumDevices(
            [In, Out] ref uint deviceNumb
        );

        // Open connection USB
        [DllImport(CP210xManu, EntryPoint = "CP210x_Open")]
        internal static extern int open(
            [In] uint deviceNumb,
            [In, Out] ref IntPtr deviceHandle            
        );
        // Close connection USB
        [DllImport(CP210xManu, EntryPoint = "CP210x_Close")]
        internal static extern int close(
            [In] IntPtr deviceHandle
        );

        // Get CP2102 part number
        [DllImport(CP210xManu, EntryPoint = "CP210x_GetPartNumber")]
        internal static extern int getPartNumber(
            [In] IntPtr deviceHandle,
            [In, Out] ref byte partNumber
        );

        // Get string product
        [DllImport(CP210xManu, EntryPoint = "CP210x_GetDeviceProductString", CharSet = CharSet.Ansi)]
        internal static extern int getDeviceProductString(
            [In] IntPtr deviceHandle,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder Product,
            [In, Out] ref byte Length,
            [In] bool ConvertToASCII
        );

        // Get Serial number of module
        [DllImport(CP210xManu, EntryPoint = "CP210x_GetDeviceSerialNumber", CharSet = CharSet.Auto)]
        internal static extern int getDeviceSerialNumber(
            [In] IntPtr deviceHandle,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder Product,
            [In, Out] ref byte Length,
            [In, Out] bool ConvertToASCII
        );

        // Get Current VID
        [DllImport(CP210xManu, EntryPoint = "CP210x_GetDeviceVid")]
        internal static extern int getDeviceVid(
            [In] IntPtr deviceHandle,
            [In, Out] ref ushort Vid
        );
         
        // Get Current PID
        [DllImport(CP210xManu, EntryPoint = "CP210x_GetDevicePid")]
        internal static extern int getDevicePid(
            [In] IntPtr deviceHandle,
            [In, Out] ref ushort Pid
        );

        // Get Current Max Power (mA)
        [DllImport(CP210xManu, EntryPoint = "CP210x_GetMaxPower")]
        internal static extern int getGetMaxPower(
            [In] IntPtr deviceHandle,
            [In, Out] ref byte MaxPower
        );

        // Set String Product
        [DllImport(CP210xManu, EntryPoint = "CP210x_SetProductString", CharSet = CharSet.Ansi)]
        internal static extern int setSetProductString(
            [In] IntPtr deviceHandle,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder Product,
            [In, Out]byte Length,
            [In, Out]bool ConvertToASCII
        );

        // Reset the device
        [DllImport(CP210xManu, EntryPoint = "CP210x_Reset")]
        internal static extern int reset(
            [In] IntPtr deviceHandle
        );

        // Create File
        // Open COM PORT Handle
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CreateFile(
            [MarshalAs(UnmanagedType.LPTStr)] string filename,
            [MarshalAs(UnmanagedType.U4)] FileAccess access,
            [MarshalAs(UnmanagedType.U4)] FileShare share,
            IntPtr securityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
            [MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes,
            IntPtr templateFile);

        // -------------------
        // Runtime DLLs
        // -------------------
        // Write latch
        [DllImport(CP210xRun, EntryPoint = "CP210xRT_WriteLatch")]
        public static extern int writeLatch(
            [In] IntPtr deviceHandle,
            [In] Int16 Mask,
            [In] Int16 Latch
        );

    }


    public class ModulePelreza
    {
        // Set the Type of module
        public enum TypeModule { Kids, Pets, Guardian, Invalid};

        // Set the type of Certification
        public enum TypeCertification { FCC, CE }
        // Type of module
        private TypeModule _type;
        // Specify the firmware type certification
        private TypeCertification _FW_typecert;
        // Specify the type of certification
        private TypeCertification _typecert;
        // Serial Number
        private string _serialNumber;
        // Version FW
        private uint _versionFW;
        // revison FW
        private uint _revisionFW;
        /// <summary>
        /// Certification defaults to CE here; neither constructor sets FWtypeCert, so it reads FCC,
        /// the enum's first member, until assigned.
        /// </summary>
        public ModulePelreza(TypeModule Type, string SerialNumber, uint VersionFW, uint RevionFW)
        {
            type = Type;
            certificationType = TypeCertification.CE;
            serialNumber = SerialNumber;
            versionFW = VersionFW;
            revisionFW = RevionFW;
        }
        public ModulePelreza(TypeModule Type, TypeCertification certType, string SerialNumber, uint VersionFW, uint RevionFW)
        {
            type = Type;
            certificationType = certType;
            serialNumber = SerialNumber;
            versionFW = VersionFW;
            revisionFW = RevionFW;
        }
        public TypeModule type {
            set {
                _type = value;
            }
            get {
                return _type;
            }
        }
        /// <summary>
        /// Set by neither constructor: it stays FCC, the default enum value, until a caller assigns
        /// it.
        /// </summary>
        public TypeCertification FWtypeCert
        {
            set {
                _FW_typecert = value;
            }
            get {
                return _FW_typecert;
            }
        }
        public TypeCertification certificationType
        {
            set {
                _typecert = value;
            }
            get {
                return _typecert;
            }
        }
        public string serialNumber {
            set {
                _serialNumber = value;
            }
            get {
                return _serialNumber;
            }
        }
        public uint versionFW {
            set {
                _versionFW = value;
            }
            get {
                return _versionFW;
            }
        }
        public uint revisionFW {
            set {
                _revisionFW = value;
            }
            get {
                return _revisionFW;
            }
        }
        /// <summary>
        /// The revision is padded to two digits: version 3, revision 7 gives "3.07". A revision of
        /// 100 or more prints all its digits, as in "3.123".
        /// </summary>
        public object versionString {
            get {
                return _versionFW.ToString() + "." + _revisionFW.ToString("00");
            }
        }

        // get the name of type of module
        public string getNameType() {
            // The names given differ from the enum names: Kids gives "Child" and Pets gives "Pet".
            switch (type)
            {
                case TypeModule.Kids:
                    return "Child";
                case TypeModule.Pets:
                    return "Pet";
                case TypeModule.Guardian:
                    return "Guardian";
                // Invalid, and any value outside the enum, ends here.
                default:
                    return "None";
            }
        }
    }

    #region COM Port Selector
    // Select the COM Ports
    internal class SelectCommPorts {
        // Get all Com port name assigned to CP210x
        public List<string> ComPortNames(String VID, String PID) {
            // The '.' matches any single character, such as the '&' in "VID_10C4&PID_EA60". VID
            // and PID go into the pattern unescaped, and the pattern is anchored only at the
            // start, so a key whose PID is longer but begins with the same digits also matches.
            String pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
            Regex _rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<string> comports = new List<string>();

            // Parse the registry for finding ports set by CP210x
            RegistryKey rk1 = Registry.LocalMachine;
            // Enum holds one subkey per bus enumerator, under each one per hardware ID, and under
            // that one per device instance.
            RegistryKey rk2 = rk1.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            foreach (String s3 in rk2.GetSubKeyNames()) {
                RegistryKey rk3 = rk2.OpenSubKey(s3);
                foreach (String s in rk3.GetSubKeyNames()) {
                    // if the Sub key match with VID PID then
                    if (_rx.Match(s).Success) {
                        RegistryKey rk4 = rk3.OpenSubKey(s);
                        // Every instance under a matching hardware ID adds one entry. Several
                        // devices with the same VID/PID give several ports, and an empty list
                        // means none was found.
                        foreach (String s2 in rk4.GetSubKeyNames()) {
                            RegistryKey rk5 = rk4.OpenSubKey(s2);
                            RegistryKey rk6 = rk5.OpenSubKey("Device Parameters");
                            // A missing PortName value adds null to the list.
                            comports.Add((string)rk6.GetValue("PortName"));
                        }
                    }
                }
            }
            return comports;
        }

        // Get a one specific Com port under VID/PID/Serial number
        public String ComPortName(String VID, String PID, String SerialNumber) {
            String pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
            Regex _rx = new
                Regex(pattern, RegexOptions.IgnoreCase);
            // The serial number is used as an unanchored regular expression. It matches any
            // instance key that contains it, and regex characters in it keep their meaning. An
            // empty serial number matches every instance.
            Regex _rxSerialNumber = new
                Regex(SerialNumber, RegexOptions.IgnoreCase);

            // Create default error port
            String isPortCom = "COM18";

            // Parse the registry for finding ports set by CP210x
            RegistryKey rk1 = Registry.LocalMachine;
            RegistryKey rk2 =
                    rk1.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            foreach (String s3 in rk2.GetSubKeyNames())
            {
                RegistryKey rk3 = rk2.OpenSubKey(s3);
                foreach (String s in rk3.GetSubKeyNames())
                {
                    // if the Sub key match with VID PID then
                    if (_rx.Match(s).Success)
                    {
                        RegistryKey rk4 = rk3.OpenSubKey(s);
                        foreach (String s2 in rk4.GetSubKeyNames())
                        {
                            // Check for serial number to match
                            if (_rxSerialNumber.Match(s2).Success)
                            {
                                RegistryKey rk5 = rk4.OpenSubKey(s2);
                                RegistryKey rk6 = rk5.OpenSubKey("Device Parameters");
                                // Later matches overwrite earlier ones, so when several instances
                                // match, the last one enumerated wins.
                                isPortCom = (string)rk6.GetValue("PortName");
                            }
                        }
                    }
                }
            }

            // Without any match, this is still the default COM18 set above.
            return isPortCom;
        }
    }
    #endregion  

    #region COM Port STM32 Boot Mode

    /// <summary>
    /// Start the boot mode for STM32 FW
    /// </summary>
    class StartBootSTM32
    {
        // pointer for a communication.       
        IntPtr pointerCOM = IntPtr.Zero;
        IntPtr newPoint = IntPtr.Zero;

        // Timer reset
        System.Threading.Timer timer;
        bool _startBootIsEnded; 
        /// <summary>
        /// False from a successful startBootModeChild until completeBootModeChild has switched
        /// GPIO3 off and closed the port. Only that method sets it true, and it runs on the timer's
        /// thread-pool thread.
        /// </summary>
        public bool startBootIsEnded {
            set
            {
                _startBootIsEnded = value;
            }
            get
            {
                return _startBootIsEnded;
            }
        }

        /// <summary>
        /// Put in boot mode the FW of Child/Guardian/Pets to allow the communication with bootload 
        /// application. GPIO3 is set on, and set off again 100msec later.
        /// </summary>
        /// <param name="comSerial">port on PC that will be used to set boot mode</param>
        public bool startBootModeChild(string comSerial)
        {
            // The port is opened as \\.\COMn, the Win32 device path that also reaches ports above
            // COM9, with no sharing, so it fails while another program holds the port. The CP210x
            // calls below take that CreateFile handle as their device handle.
            OpenSerialPort_CreateFile(comSerial);

            StringBuilder sbSerialNumber = new StringBuilder("", 256); // 256 Maximum Length
            byte num = 0;

            // -- Serial number; used for an "in progress" check. we make sure a device is available
            // -- through this serial port connected.
            int ret = CP210X_Class_Comm.getDeviceSerialNumber(
                            pointerCOM,
                            sbSerialNumber,
                            ref num,
                            false);

            // Must be turned on for 100ms before it is turned off again
            // using a timer action 100ms after this execution.
            if (SetStateGPIO3(true)) {
                // indicate the execution is in progress
                startBootIsEnded = false;
                
                // This function will be executed once after 100ms.
                timer = new System.Threading.Timer((obj) =>
                {
                    // after the finish switch off the ports                    
                    completeBootModeChild();
                }, null, 100, Timeout.Infinite);

                // This returns while GPIO3 is still on. The timer field keeps the one-shot timer
                // referenced until it fires, since a period of Timeout.Infinite means it fires
                // only once.
                return true;
            } else {
                // Cancel for an error.
                startBootIsEnded = false;
                // close the port
                CP210X_Class_Comm.close(pointerCOM);
                // The handle is closed on this path, so a failed start leaves no port open.
                // startBootIsEnded stays false.
                return false;
            }
        }

        /// <summary>
        /// Complete the final start boot mode for the child's FW only.
        /// </summary>
        private void completeBootModeChild() {            
            // Must be turned off after the 100ms delay above
            SetStateGPIO3(false);
            // close the port
            CP210X_Class_Comm.close(pointerCOM);

            // indicate the end of execution
            startBootIsEnded = true;            
        }

        /// <summary>
        /// Set active GP3 pin for boot mode.
        /// </summary>
        /// <param name="isON"></param>
        private bool SetStateGPIO3(bool isON)
        {
            // Only bits set in the mask are written, and bit 3 (0x08) is GPIO3. Both branches
            // below always replace the 0x01 start values.
            short mask = 0x01, latch = 0x01;

            // get the state of pin
            if (isON)
            {
                // Set ON
                mask = 0x08;
                // A latch bit equal to its mask bit drives GPIO3 high.
                latch = 0x08;
            }
            else
            {
                // Set OFF
                mask = 0x08;
                // The mask is still 0x08, so only GPIO3 is driven low.
                latch = 0x00;
            }
            int result = CP210X_Class_Comm.writeLatch(pointerCOM, mask, latch);
            // Any status other than CP210x_SUCCESS (0) becomes false, and the status code itself
            // is dropped.
            if (result != CP210X_Class_Comm.CP210x_STATUS_CODES.CP210x_SUCCESS)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Open a COM PORT connection using ceate file dll windows.
        /// </summary>
        /// <param name="port">Especify the name. E.g. COM44</param>
        private void OpenSerialPort_CreateFile(string port)
        {
            // Put in this format for the kernel
            string PortName = "\\\\.\\" + port;

            // Open Port to create file handle
            pointerCOM = CP210X_Class_Comm.CreateFile(
                            PortName,
                            FileAccess.ReadWrite,
                            FileShare.None,
                            System.IntPtr.Zero,
                            FileMode.Open,
                            FileAttributes.Normal,
                            System.IntPtr.Zero);
        }
    }
    #endregion
}
