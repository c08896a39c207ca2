/*
 * Serializes an array of 16-bit cells, where a value above 0xff marks a cell with no data, to a
 * caller's stream as raw bytes, Intel HEX records or a hex dump text. Each public method wraps the
 * stream in a BinaryWriter or StreamWriter inside a using block, and disposing that writer closes
 * the stream, so each instance supports one write call. WriteIntelHex cuts the data into runs of
 * valid bytes of at most lineSize and passes each run to WriteHexDataRecord, which carries
 * extendedAddress from one record to the next.
 */
using System;
using System.IO;

namespace MonoScan
{
    public class DataWriter : IDisposable
    {
        Stream stream;
        /// <summary>
        /// Upper 16 address bits last written in a type 04 record; it starts at 0, so addresses
        /// below 0x10000 never get one.
        /// </summary>
        int extendedAddress;
        public DataWriter(Stream stream)
        {
            this.stream = stream;
        }
        /// <summary>
        /// A gap at the end is accepted, but a valid cell after a gap throws after the earlier
        /// bytes are written: {1,2,0x100} writes 1,2; {1,0x100,3} writes 1 and throws.
        /// </summary>
        public void Write(int dataAddress, int dataSize, ushort[] data)
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                int i;
                for (i = 0; i < dataSize; i++)
                {
                    ushort dataWord = data[i];
                    if (dataWord > 0xff)
                    {
                        i++;
                        for (; i < dataSize; i++)
                        {
                            if (data[i] <= 0xff)
                                break;
                        }
                        break;
                    }
                    writer.Write((byte)dataWord);
                }
                if (i < dataSize)
                    throw new Exception("Non continued data cannot be saved in binary format");
            }
        }
        /// <summary>
        /// blockStartIndex is the first valid cell not yet written; with lineSize 16 and a gap at
        /// index 20, records cover 0..15, then 16..19, then the gap is skipped.
        /// </summary>
        public void WriteIntelHex(int dataAddress, int dataSize, ushort[] data, int lineSize)
        {
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {
                int blockStartIndex = 0;
                int i = 0;
                while (i < dataSize)
                {
                    // i is not advanced here, so cell i is checked again as the first cell of the
                    // new block.
                    if (i - blockStartIndex == lineSize)
                    {
                        WriteHexDataRecord(streamWriter, dataAddress + blockStartIndex, blockStartIndex, i, data);
                        blockStartIndex = i;
                    }
                    else if (data[i] > 0xff)
                    {
                        // When the gap opens a block, the range is empty and WriteHexDataRecord
                        // writes nothing.
                        WriteHexDataRecord(streamWriter, dataAddress + blockStartIndex, blockStartIndex, i, data);
                        i++;
                        for(;i < dataSize;i++)
                        {
                            if (data[i] <= 0xff)
                                break;
                        }
                        blockStartIndex = i;
                    }
                    else
                    {
                        i++;
                    }
                }
                // Flushes the last run, which may be empty after a trailing gap.
                WriteHexDataRecord(streamWriter, dataAddress + blockStartIndex, blockStartIndex, i, data);
                WriteHexEndRecord(streamWriter);
            }
        }
        void WriteHexDataRecord(StreamWriter streamWriter,int dataAddress,int startDataIndex,int endDataIndex,ushort[] data)
        {
            if (endDataIndex > startDataIndex)
            {
                // A data record holds only the low 16 address bits; the upper 16 go before it in an
                // extended linear address record (type 04) whenever they change.
                if ((dataAddress >> 16) != extendedAddress)
                {
                    extendedAddress = dataAddress >> 16;
                    // The address field is 0000, so only count 2, type 4 and the two address bytes
                    // add up; for extendedAddress 1 the sum is 7 and the record is
                    // ":020000040001F9".
                    byte extendedSum = (byte)(2 + 4 + (byte)extendedAddress + (byte)(extendedAddress >> 8));
                    streamWriter.Write(":02000004{0:X4}{1:X2}\r\n", extendedAddress, (byte)(-extendedSum));
                }
                int byteCount = endDataIndex - startDataIndex;
                streamWriter.Write(":{0:X2}{1:X4}00", byteCount, dataAddress & 0xFFFF);
                // Record type 00 adds nothing; negating the sum makes every byte of the record add
                // to zero mod 256.
                byte sum = (byte)byteCount;
                sum += (byte)dataAddress;
                sum += (byte)(dataAddress >> 8);
                for (int i = startDataIndex; i < endDataIndex; i++)
                {
                    int value = data[i];
                    streamWriter.Write("{0:X2}", value);
                    sum += (byte)value;
                }
                sum =(byte)(-sum);
                streamWriter.Write("{0:X2}\r\n", sum);
            }
        }
        void WriteHexEndRecord(StreamWriter streamWriter)
        {
            // Written without a trailing line break, unlike the data records.
            streamWriter.Write(":00000001FF");
        }
        /// <summary>
        /// lineSize must be positive, since i % 0 throws DivideByZeroException; the output begins
        /// with a line break before the first address.
        /// </summary>
        public void WriteText(int dataAddress, int dataSize, ushort[] data, int lineSize)
        {
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {
                for (int i = 0; i < dataSize; i++)
                {
                    if (i % lineSize == 0)
                    {
                        streamWriter.Write("\r\n  {0:X4} : ", dataAddress + i);
                    }
                    ushort value = data[i];
                    if (value <= 0xff)
                        streamWriter.Write(" {0:X2}", value);
                    else
                        streamWriter.Write(" XX");
                }
            }
        }

        /// <summary>
        /// Nothing is held to release here; the stream was already closed by the write method's own
        /// writer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
