/*******************************************************************************
 * IntelHexStructure.cs
 *
 * Define the data structure of a single line in Intel-Hex format
 *
 *******************************************************************************
 */

using System;

namespace AurixFlasher
{
    public class IntelHexStructure
    {
        public UInt16 address;
        public int dataLen;
        public int type;
        public byte checksum;
        public byte[] data = new byte[256];
    }
}
