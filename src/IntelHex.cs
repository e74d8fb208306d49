/*******************************************************************************
 * IntelHex.cs
 *
 * Read an Intel-Hex file record by record into an IntelHexStructure
 *
 *******************************************************************************
 */

using System;
using System.IO;

namespace AurixFlasher
{
    /// <summary>
    /// The six Intel-Hex record types, in their numeric order.
    /// </summary>
    public enum RecType
    {
        rData = 0,
        rEndOfFile = 1,
        rExtSegment = 2,
        rStartSegment = 3,
        rExtLinear = 4,
        rStartLinear = 5
    }

    public class IntelHex
    {
        public IntelHexStructure irec = new IntelHexStructure();

        /// <summary>
        /// Reads the next record into irec and returns it; returns null at the end-of-file record
        /// or at the end of the stream. A malformed line or a wrong checksum throws.
        /// </summary>
        public IntelHexStructure Read(StreamReader reader)
        {
            string line = reader.ReadLine();
            if (line == null)
            {
                return null;
            }

            // ':' LL AAAA TT DD..DD CC, every field as hex digit pairs
            if (line.Length < 11 || line[0] != ':' || (line.Length - 1) % 2 != 0)
            {
                throw new FormatException("Malformed Intel-Hex record [" + line + "]");
            }
            byte[] bytes = new byte[(line.Length - 1) / 2];
            byte sum = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
                sum += bytes[i];
            }
            if (bytes.Length != bytes[0] + 5)
            {
                throw new FormatException("Wrong Intel-Hex record length [" + line + "]");
            }
            // all bytes of a record, its checksum included, add up to 0 modulo 256
            if (sum != 0)
            {
                throw new FormatException("Wrong Intel-Hex record checksum [" + line + "]");
            }

            irec.dataLen = bytes[0];
            irec.address = (UInt16)((bytes[1] << 8) | bytes[2]);
            irec.type = bytes[3];
            Array.Copy(bytes, 4, irec.data, 0, irec.dataLen);
            irec.checksum = bytes[bytes.Length - 1];

            if (irec.type == (int)RecType.rEndOfFile)
            {
                return null;
            }
            return irec;
        }
    }
}
