/*
 * Describes the shape of devices.json, which Globals_init deserializes with Json.NET: one device
 * family holding a list of devices. Each device has register presets, a flax file name, bus
 * geometry, and memory regions split into physical, logical, UCB and EMEM sectors. Properties are
 * bound by name, so renaming one changes the JSON key it reads. Keys missing from the file leave
 * strings and lists null and numbers 0.
 */
using System;
using System.Collections.Generic;

namespace AurixFlasher.Helper
{
    public class Devices
    {
        public string deviceFamily { get; set; }
        public IList<Device> devices { get; set; }

        public class Device
        {
            public string deviceName { get; set; }
            public IList<Register> registers { get; set; }
            public string flaxFileName { get; set; }
            public UInt32 busWidth { get; set; }
            public UInt32 addressStep { get; set; }

            public IList<Memory> memory { get; set; }

            public class Register
            {
                public string registerName { get; set; }
                /// <summary>
                /// Values are kept as raw strings; nothing in this class parses them.
                /// </summary>
                public IList<string> registerValue { get; set; }
            }

            public class Memory
            {
                public string memoryName { get; set; }
                public string memoryStartCachedAddress { get; set; }
                public string memoryEndCachedAddress { get; set; }
                public string memoryStartAddress { get; set; }
                /// <summary>
                /// Addresses and sizes come in pairs, a string and a UInt32. Each is read from its
                /// own JSON key, and this class never computes one from the other, so the file must
                /// supply whichever form the caller reads.
                /// </summary>
                public UInt32 uiMemoryStartAddress { get; set; }
                public string memoryEndAddress { get; set; }
                public UInt32 uiMemoryEndAddress { get; set; }
                public string memorySize { get; set; }
                public UInt32 uiMemorySize { get; set; }
                public bool isSRAM { get; set; }
                public IList<Sector> physicalSectors { get; set; }
                public IList<Sector> logicalSectors { get; set; }
                public IList<Sector> UCB { get; set; }
                public IList<Sector> EMEM { get; set; }


                public class Sector
                {
                    public string sectorStartAddress { get; set; }
                    public UInt32 uiSectorStartAddress { get; set; }
                    public string sectorEndAddress { get; set; }
                    public UInt32 uiSectorEndAddress { get; set; }
                    public string sectorSize { get; set; }
                    public UInt32 uiSectorSize { get; set; }
                    public bool restricted { get; set; }
                }
            }
        }
    }
}
