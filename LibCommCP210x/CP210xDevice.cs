/*
 * Holds one CP210x USB device found during enumeration: its product and vendor IDs, the serial
 * number and product strings read from it, the COM port name matched to it, and its enumeration
 * index. Every value is set once through the constructor, and all setters are private, so an
 * instance does not change after it is created.
 */
namespace LibCommCP210x
{
    public class CP210xDevice
    {
        /// <summary>
        /// Index the device was opened with during enumeration; getListDevicesUSB passes its loop
        /// counter here.
        /// </summary>
        uint _position;
        ushort _PID;
        ushort _VID;
        string _SerialNumber;
        string _ProductString;
        string _PortCOM;

        public CP210xDevice(ushort pid, ushort vid, string serialNumber, string productString, string portCOM, uint position)
        {
            this.PID = pid;
            this.VID = vid;
            this.SerialNumber = serialNumber;
            this.ProductString = productString;
            this.PortCOM = portCOM;
            this.Position = position;
        }

        public ushort PID
        {
            get
            {
                return _PID;
            }

            private set
            {
                _PID = value;
            }
        }

        public ushort VID
        {
            get
            {
                return _VID;
            }

            private set
            {
                _VID = value;
            }
        }

        public string SerialNumber
        {
            get
            {
                return _SerialNumber;
            }

            private set
            {
                _SerialNumber = value;
            }
        }

        public string ProductString
        {
            get
            {
                return _ProductString;
            }

            private set
            {
                _ProductString = value;
            }
        }

        public string PortCOM
        {
            get
            {
                return _PortCOM;
            }

            private set
            {
                _PortCOM = value;
            }
        }

        public uint Position
        {
            get
            {
                return _position;
            }

            private set
            {
                _position = value;
            }
        }
    }
}
