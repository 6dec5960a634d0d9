using GUILib;
using ATADevices;
using NetFSTools;

namespace GUILib
{
    // I made this class as the ListView was unable to show property names with several
    // functions used behind them.
    public class HDDInfo
    {
        // private vars that store the relevant information
        string _model;
        string _serial;
        ulong _size;
        LockedStatus _security;
        ATADeviceLocation _location;
        ATADevice _device;
        ushort _ports;

        // gets the model number for the current drive
        public string Model
        {
            get { return _model; }
        }

        // gets the serial number for the current drive
        public string Serial
        {
            get { return _serial; }
        }

        // gets the capacity for the current drive
        public string Size
        {
            get { return _size.ToString(); }
        }

        // gets the security status
        public string Security
        {
            get
            {
                if (_security == LockedStatus.lsLockedHigh)
                    return "Locked, High";
                else if (_security == LockedStatus.lsLockedMaximum)
                    return "Locked, Maximum";
                else if (_security == LockedStatus.lsNotLocked)
                    return "Not Locked";
                else
                    return "Unknown";
            }
        }

        // gets the ports on the motherboard that the drive is using
        public string Ports
        {
            get { return string.Format("{0:X}", _ports); }
        }

        // gets whether the drive is set as master or slave
        public string Location
        {
            get
            {
                if (_location == ATADeviceLocation.Master)
                    return "Master";
                else
                    return "Slave";
            }
        }

        public ATADevice Device
        {
            get { return _device; }
        }

        // class constructor
        public HDDInfo(ATADevice dev)
        {
            _device = dev;
            if (dev is ATADisk)
            {
                ATADisk disk = (ATADisk)dev;
                _model = disk.Model;
                _serial = disk.Serial;
                _size = disk.Capacity;
            }
            else if (dev is ATAUnknownDevice)
            {
                _model = "Not detected";
                _serial = "Not detected";
                _size = 0;
            }
            else if (dev is ATACDROM)
            {
                _model = "CD-ROM device";
                _serial = "Unknown";
                _size = 0;
            }

            if (dev.Channel is IDEChannel)
                _ports = (dev.Channel as IDEChannel).BasePort;
            else
                _ports = 0xDDDD;

            _location = dev.Location;
        }
    }
}
