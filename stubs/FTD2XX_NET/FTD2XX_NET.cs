// Stand-in for FTDI's FTD2XX_NET.dll (the managed wrapper of the D2XX USB driver) and for the
// FT232R devices on the bus, written from its callers in the VCP Configuration Tool, with only
// the members they use. The setting FTD2XX_DEVICES (an environment variable) lists the connected
// devices' serial numbers, comma separated: unset means one device 00000001, empty means none.
// For a real device, reference FTDI's FTD2XX_NET.dll in place of this project.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_OTHER_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_232R
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public UInt32 ID;
            public UInt32 LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public UInt16 VendorID;
            public UInt16 ProductID;
            public string Manufacturer;
            public string ManufacturerID;
            public string Description;
            public string SerialNumber;
            public UInt16 MaxPower;
            public bool SelfPowered;
            public bool RemoteWakeup;
            public bool UseExtOsc;
            public bool HighDriveIOs;
            public byte EndpointSize;
            public bool PullDownEnable;
            public bool SerNumEnable;
            public bool InvertTXD;
            public bool InvertRXD;
            public bool InvertRTS;
            public bool InvertCTS;
            public bool InvertDTR;
            public bool InvertDSR;
            public bool InvertDCD;
            public bool InvertRI;
            public byte Cbus0;
            public byte Cbus1;
            public byte Cbus2;
            public byte Cbus3;
            public byte Cbus4;
            public bool RIsD2XX;
        }

        public class FT_EXCEPTION : Exception
        {
        }

        // A FT232R device on the bus: its location and its EEPROM
        private class Device
        {
            public UInt32 LocId;
            public FT232R_EEPROM_STRUCTURE EEPROM;
        }

        // The devices on the bus, shared by every FTDI object of the process
        private static readonly List<Device> Bus = ConnectDevices(Environment.GetEnvironmentVariable("FTD2XX_DEVICES"));

        // The device this object has open, or null
        private Device OpenDevice;

        public bool IsOpen
        {
            get { return OpenDevice != null; }
        }

        // Connect one device for each serial number, each with an EEPROM that needs the VCP configuration
        private static List<Device> ConnectDevices(string _SerialNumbers)
        {
            List<Device> devices = new List<Device>();
            string[] serialNumbers = (_SerialNumbers == null) ? new[] { "00000001" } : _SerialNumbers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string serialNumber in serialNumbers)
            {
                devices.Add(new Device
                {
                    LocId = (UInt32)(0x11 + devices.Count),
                    EEPROM = new FT232R_EEPROM_STRUCTURE
                    {
                        VendorID = 0x0403,
                        ProductID = 0x6015,
                        RIsD2XX = true,
                        SerialNumber = serialNumber,
                        Description = "FT232R USB UART"
                    }
                });
            }
            return devices;
        }

        // Copy every field of an EEPROM structure into another
        private static void CopyEEPROM(FT232R_EEPROM_STRUCTURE _From, FT232R_EEPROM_STRUCTURE _To)
        {
            foreach (System.Reflection.FieldInfo field in typeof(FT232R_EEPROM_STRUCTURE).GetFields())
            {
                field.SetValue(_To, field.GetValue(_From));
            }
        }

        // Open the first device that matches, for this object
        private FT_STATUS Open(Predicate<Device> _Match)
        {
            // This stub lets several FTDI objects open the same device at once, unlike the D2XX
            // driver, which fails to open a device that is already open.
            Device device = Bus.Find(_Match);
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;

            OpenDevice = device;
            return FT_STATUS.FT_OK;
        }

        // Count the devices on the bus
        public FT_STATUS GetNumberOfDevices(ref UInt32 _DeviceCount)
        {
            _DeviceCount = (UInt32)Bus.Count;
            return FT_STATUS.FT_OK;
        }

        // Fill one node for each device on the bus, from its current EEPROM
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] _DeviceList)
        {
            // A list shorter than the device count makes this stub throw IndexOutOfRangeException,
            // unlike FTD2XX_NET, which throws FT_EXCEPTION.
            for (int i = 0; i < Bus.Count; i++)
            {
                FT232R_EEPROM_STRUCTURE eeprom = Bus[i].EEPROM;
                _DeviceList[i] = new FT_DEVICE_INFO_NODE
                {
                    Type = FT_DEVICE.FT_DEVICE_232R,
                    ID = (UInt32)(eeprom.VendorID << 16 | eeprom.ProductID),
                    LocId = Bus[i].LocId,
                    SerialNumber = eeprom.SerialNumber,
                    Description = eeprom.Description
                };
            }
            return FT_STATUS.FT_OK;
        }

        // Open the device with this serial number
        public FT_STATUS OpenBySerialNumber(string _SerialNumber)
        {
            return Open(device => device.EEPROM.SerialNumber == _SerialNumber);
        }

        // Open the device at this location
        public FT_STATUS OpenByLocation(UInt32 _LocId)
        {
            return Open(device => device.LocId == _LocId);
        }

        // Close the open device
        public FT_STATUS Close()
        {
            FT_STATUS status = IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
            OpenDevice = null;
            return status;
        }

        // Re-enumerate the open device: its handle closes and it must be opened again
        public FT_STATUS CyclePort()
        {
            return Close();
        }

        // Read the open device's EEPROM into the structure
        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE _EEData)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            CopyEEPROM(OpenDevice.EEPROM, _EEData);
            return FT_STATUS.FT_OK;
        }

        // Store a copy of the structure as the open device's EEPROM
        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE _EEData)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            FT232R_EEPROM_STRUCTURE eeprom = new FT232R_EEPROM_STRUCTURE();
            CopyEEPROM(_EEData, eeprom);
            OpenDevice.EEPROM = eeprom;
            return FT_STATUS.FT_OK;
        }
    }
}
