/*
 * Plain data holder with settable sType, nStartAddr, nBytes, nSize and sStatus properties and no
 * logic of its own.
 */
using System;

namespace AurixFlasher.FLASH
{
    public class Flash_Elements
    {
        public String sType { get; set; }
        public UInt32 nStartAddr { get; set; }
        public UInt32 nBytes { get; set; }
        public UInt32 nSize { get; set; }
        public String sStatus { get; set; }
    }
}
