/*
 * Converts between Intel HEX text files and binary images kept in a dictionary keyed by start
 * address. ReadFormFile parses each line with CIntelHexLine, keeps the data, address and
 * end-of-file records, then resolves extended address records into absolute addresses and merges
 * all data into one contiguous image. WriteToFile does the reverse, splitting each image into
 * 16-byte data records and emitting extended linear address records when the upper 16 address bits
 * change. Both methods report results through FILE_CONVERTER values instead of exceptions for
 * expected failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Intel HEX-file converter implementation.
    /// At the moment only .bin images will be loaded from existing .hex file.
    /// </summary>
    public class CIntelHexFileConverter : IFileConverter
    {
        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        /// <returns>Result value with an information about the process.</returns>
        public FILE_CONVERTER Create()
        {
            // No setup is performed, so the converter can be used without calling this first.
            return FILE_CONVERTER.OK;
        }

        /// <summary>
        /// Reads images from the given .hex file.
        /// Streams the content in the .hex file format.
        /// </summary>
        /// <param name="p_Filename">The path to the .hex file.</param>
        /// <param name="p_Images">Pointer to the images which will contain the stream.</param>
        /// <returns>Result value with an information about the process.</returns>
        public FILE_CONVERTER ReadFormFile(string p_Filename, out Dictionary<uint, byte[]> p_Images)
        {
            // The output dictionary is assigned before any early return, so callers receive an
            // empty dictionary on failure.
            p_Images = new Dictionary<uint, byte[]>();

            List<CIntelHexLine> l_HexLines = new List<CIntelHexLine>();
            CIntelHexLine l_HexLine;

            bool l_ExtendedHexLine = false;

            try
            {
                using (StreamReader l_Stream = new StreamReader(p_Filename, Encoding.ASCII))
                {
                    string l_Line;
                    while ((l_Line = l_Stream.ReadLine()) != null)
                    {
                        l_HexLine = new CIntelHexLine();
                        FILE_CONVERTER l_Result;
                        // A single malformed line, such as one with a bad checksum or an unknown
                        // record type, aborts the whole read and returns that line's error.
                        if ((l_Result = l_HexLine.Create(l_Line)) != FILE_CONVERTER.OK)
                        {
                            return l_Result;
                        }

                        switch (l_HexLine.Type)
                        {
                            // Start address records carry only an entry point, not memory
                            // contents, so they are dropped.
                            case INTEL_HEX_LINE_TYPE.START_SEGMENT_ADDRESS:
                            case INTEL_HEX_LINE_TYPE.START_LINEAR_ADDRESS:
                                break;
                            case INTEL_HEX_LINE_TYPE.EXTENDED_SEGMENT_ADDRESS:
                            case INTEL_HEX_LINE_TYPE.EXTENDED_LINEAR_ADDRESS:
                                l_ExtendedHexLine = false;
                                l_HexLines.Add(l_HexLine);
                                break;
                            case INTEL_HEX_LINE_TYPE.END_OF_FILE:
                                l_HexLines.Add(l_HexLine);
                                break;
                            case INTEL_HEX_LINE_TYPE.DATA:
                                if (!l_ExtendedHexLine)
                                {
                                    l_HexLines.Add(l_HexLine);
                                }
                                break;
                            default:
                                return FILE_CONVERTER.ERR_DATA_CORRUPTED;
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                return FILE_CONVERTER.ERR_FILE_NOT_FOUND;
            }
            catch (DirectoryNotFoundException)
            {
                return FILE_CONVERTER.ERR_FILE_NOT_FOUND;
            }

            // The last kept record must be end-of-file, so a truncated file is rejected even if
            // every line parsed.
            if (l_HexLines.Count == 0 || l_HexLines[l_HexLines.Count - 1].Type != INTEL_HEX_LINE_TYPE.END_OF_FILE)
            {
                return FILE_CONVERTER.ERR_DATA_CORRUPTED;
            }

            Dictionary<uint, byte[]> l_AddressDict = new Dictionary<uint, byte[]>();
            uint l_Offset = 0x00000000;

            // The records are replayed in file order because each data record's absolute address
            // depends on the most recent extended address record before it.
            for (int i = 0; i < l_HexLines.Count; i++)
            {
                l_HexLine = l_HexLines[i];
                switch (l_HexLine.Type)
                {
                    case INTEL_HEX_LINE_TYPE.DATA:
                        try
                        {
                            // The dictionary rejects a second data record starting at the same
                            // absolute address, and that is reported as corruption.
                            l_AddressDict.Add(l_Offset + l_HexLine.Address, l_HexLine.Data);
                        }
                        catch (ArgumentException)
                        {
                            return FILE_CONVERTER.ERR_DATA_CORRUPTED;
                        }
                        break;
                    case INTEL_HEX_LINE_TYPE.EXTENDED_LINEAR_ADDRESS:
                        // The two payload bytes form the upper 16 address bits; for example,
                        // payload 0x08 0x00 gives an offset of 0x08000000.
                        l_Offset = (uint)(l_HexLine.Data[0] << (3 * 8 + 0))
                                 + (uint)(l_HexLine.Data[1] << (2 * 8 + 0));
                        break;
                    case INTEL_HEX_LINE_TYPE.EXTENDED_SEGMENT_ADDRESS:
                        // The segment value is multiplied by 16; for example, payload 0x12 0x34
                        // gives 0x1234 << 4 = 0x00012340.
                        l_Offset = (uint)(l_HexLine.Data[0] << (1 * 8 + 4))
                                 + (uint)(l_HexLine.Data[1] << (0 * 8 + 4));
                        break;
                }
            }

            // The highest address is the exclusive end of the furthest record. For example, a
            // 16-byte record at 0x100 and a 4-byte record at 0x120 give the range 0x100 to 0x124.
            uint l_LowestAddress = UInt32.MaxValue;
            uint l_HighestAddress = 0;

            foreach (KeyValuePair<uint, byte[]> l_KVPair in l_AddressDict)
            {
                if (l_KVPair.Key < l_LowestAddress)
                {
                    l_LowestAddress = l_KVPair.Key;
                }
                if (l_KVPair.Key + l_KVPair.Value.Length > l_HighestAddress)
                {
                    l_HighestAddress = l_KVPair.Key + (uint)l_KVPair.Value.Length;
                }
            }

            // A file with no data records succeeds with an empty dictionary.
            if (l_AddressDict.Count == 0)
            {
                return FILE_CONVERTER.OK;
            }

            // Gaps between records stay 0xFF; in the example above, 0x110 through 0x11F are filled
            // this way.
            byte[] l_BinaryImage = new byte[l_HighestAddress - l_LowestAddress];
            for (int i = 0; i < l_BinaryImage.Length; i++)
            {
                l_BinaryImage[i] = 0xFF;
            }
            foreach (KeyValuePair<uint, byte[]> l_KVPair in l_AddressDict)
            {
                Array.Copy(l_KVPair.Value, 0, l_BinaryImage, l_KVPair.Key - l_LowestAddress, l_KVPair.Value.Length);
            }

            // All data becomes one image keyed by its lowest address.
            p_Images.Add(l_LowestAddress, l_BinaryImage);
            return FILE_CONVERTER.OK;
        }

        /// <summary>
        /// Writes the given images to the given .hex file.
        /// </summary>
        /// <param name="p_Filename">The path to the .hex file.</param>
        /// <param name="p_Images">The images which will be streamed to the file.</param>
        /// <returns>Result value with an information about the process.</returns>
        public FILE_CONVERTER WriteToFile(string p_Filename, Dictionary<uint, byte[]> p_Images)
        {
            // Passing false to StreamWriter replaces any existing file.
            using (StreamWriter l_Stream = new StreamWriter(p_Filename, false, Encoding.ASCII))
            {
                // The offset persists across images and starts at zero, so no extended address
                // record is written while addresses stay below 0x10000.
                uint l_UpperOffset = 0x00000000;
                foreach (KeyValuePair<uint, byte[]> l_KV in p_Images)
                {
                    uint l_MaxBytesPerLine = 0x10;
                    uint l_Index = 0;
                    uint l_CurrentByteCount = 0;
                    // The buffer is reused, and only the first l_CurrentByteCount bytes are
                    // encoded per line.
                    byte[] l_CurrentBytes = new byte[l_MaxBytesPerLine];
                    while (l_Index < l_KV.Value.Length)
                    {
                        // For an image at 0x0800FFF0 of 0x20 bytes, index 0 emits offset 0x0800
                        // and index 0x10 emits 0x0801 before data at 0x0000.
                        if (l_UpperOffset != ((l_Index + l_KV.Key) & 0xFFFF0000))
                        {
                            l_UpperOffset = (l_Index + l_KV.Key) & 0xFFFF0000;
                            l_Stream.WriteLine(CIntelHexLine.GetAddressOffsetHexLine((ushort)(l_UpperOffset >> 16)));
                        }
                        // The final chunk may be short; for example, a 0x25-byte image yields
                        // records of 16, 16 and 5 bytes.
                        l_CurrentByteCount = Math.Min(l_MaxBytesPerLine, (uint)l_KV.Value.Length - l_Index);
                        Array.Copy(l_KV.Value, l_Index, l_CurrentBytes, 0, l_CurrentByteCount);
                        l_Stream.WriteLine(CIntelHexLine.GetDataHexLine((ushort)((l_Index + l_KV.Key) & 0xFFFF), l_CurrentBytes, (byte)l_CurrentByteCount));

                        l_Index += l_CurrentByteCount;
                    }
                }

                // A single end-of-file record terminates the output after all images.
                l_Stream.WriteLine(CIntelHexLine.GetEOFHexLine());
            }

            return FILE_CONVERTER.OK;
        }
    }
}
