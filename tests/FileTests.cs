/*
 * Tests the file and serialization layer: CRC-32, CArchive buffer serialization, Intel HEX read
 * and write, and the .udfu file format. It also covers the compact config that CUDFUImageConfig
 * builds for the bootloader, including corruption and overlap checks. CreateFileConfig builds the
 * shared two-image config that FlasherTests also uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class FileTests
{
    private static string TempFile(string p_Extension)
    {
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + p_Extension);
    }

    private static byte[] Bytes(int p_Count, int p_Seed)
    {
        // Byte i is i*7+seed truncated to a byte, so seed 1 gives 1, 8, 15 and so on, wrapping
        // past 255.
        return Enumerable.Range(0, p_Count).Select(i => (byte)(i * 7 + p_Seed)).ToArray();
    }

    internal static CUDFUFileImageConfig CreateFileConfig(uint p_Address1, uint p_Address2, string p_Group, byte p_StorageID2 = 0)
    {
        CVersionNumber l_Version = new CVersionNumber();
        l_Version.Create(2, 1, 0, 5);
        CUDFUFileImage l_Application = new CUDFUFileImage();
        l_Application.Create(Bytes(3000, 1), p_Address1, 0, (byte)UDFU_IMAGE_FLAG.BOOTABLE, "application", l_Version);
        CUDFUFileImage l_Data = new CUDFUFileImage();
        l_Data.Create(Bytes(100, 2), p_Address2, p_StorageID2, 0, "data", l_Version);
        CDeviceGroup l_Group = new CDeviceGroup();
        l_Group.Create(p_Group);
        CUDFUFileImageConfig l_Config = new CUDFUFileImageConfig();
        l_Config.Create("firmware", l_Version, new List<CUDFUFileImage> { l_Application, l_Data }, new List<CDeviceGroup> { l_Group });
        return l_Config;
    }

    [Fact]
    public void ArchiveSizeCrcAndBuffers()
    {
        CCRC32 l_Crc = new CCRC32();
        l_Crc.Create();
        l_Crc.Append(0);
        // ResetCRC discards the earlier Append(0), so the check covers only the nine ASCII digits.
        // 0xCBF43926 is the standard CRC-32 check value for "123456789".
        l_Crc.ResetCRC();
        l_Crc.AppendBlock(Encoding.ASCII.GetBytes("123456789"), 9);
        Assert.Equal(0xCBF43926u, l_Crc.GetCRC());

        CDynamicHeapBuffer l_Object = new CDynamicHeapBuffer(Bytes(10, 3));
        // The serialized size is a 4-byte length prefix plus the data, 4 + 10 = 14, and the prefix
        // bytes read 10, 0, 0, 0.
        Assert.Equal(14, CArchive.GetSerializedSize(l_Object));
        byte[] l_Buffer = new byte[14];
        int l_Written;
        CArchive.SerializeToBuffer(l_Object, l_Buffer, l_Buffer.Length, out l_Written);
        Assert.Equal(14, l_Written);
        Assert.Equal(new byte[] { 10, 0, 0, 0 }, l_Buffer.Take(4));
        l_Crc.ResetCRC();
        l_Crc.AppendBlock(l_Buffer, l_Buffer.Length);
        // GetCRC32 equals the CRC-32 of all 14 serialized bytes, not of the 10 raw data bytes.
        Assert.Equal(l_Crc.GetCRC(), CArchive.GetCRC32(l_Object));

        CDynamicHeapBuffer l_Read = new CDynamicHeapBuffer();
        CArchive.DeserializeFromBuffer(l_Read, l_Buffer, l_Buffer.Length);
        Assert.Equal(l_Object.GetBuffer(), l_Read.GetBuffer());
        // A length one byte short of the 14 needed makes deserialization throw.
        Assert.Throws<CSerializationException>(() => CArchive.DeserializeFromBuffer(new CDynamicHeapBuffer(), l_Buffer, 13));

        List<byte> l_Parts = new List<byte>();
        byte[] l_Part = new byte[6];
        bool l_Complete;
        do
        {
            // Each call writes the next slice, starting at the offset already collected, which
            // gives 6, 6 and then 2 bytes. Only the last call returns true.
            l_Complete = CArchive.SerializePartiallyToBuffer(l_Object, l_Parts.Count, l_Part, l_Part.Length, out l_Written);
            l_Parts.AddRange(l_Part.Take(l_Written));
        }
        while (!l_Complete);
        Assert.Equal(l_Buffer, l_Parts.ToArray());
    }

    [Fact]
    public void IntelHexFileRoundTripAndBadChecksum()
    {
        string l_File = TempFile(".hex");
        try
        {
            byte[] l_High = Bytes(200, 5);
            byte[] l_Low = Bytes(300, 6);
            CIntelHexFileConverter l_Converter = new CIntelHexFileConverter();
            // The blocks are given out of address order. The high block, 200 bytes from 0x2FFA0,
            // ends at 0x30068 and so crosses the 0x30000 boundary.
            Assert.Equal(FILE_CONVERTER.OK, l_Converter.WriteToFile(l_File, new Dictionary<uint, byte[]> { { 0x0002FFA0, l_High }, { 0x00000F00, l_Low } }));
            Dictionary<uint, byte[]> l_Images;
            Assert.Equal(FILE_CONVERTER.OK, l_Converter.ReadFormFile(l_File, out l_Images));
            byte[] l_Read = l_Images[0x00000F00];
            // Reading merges both blocks into one image keyed by the lowest address. Its length is
            // 0x2FFA0 + 200 - 0xF00 = 192872 bytes, with the low block at the start and the high
            // block at offset 0x2FFA0 - 0xF00.
            Assert.Equal(0x0002FFA0 + 200 - 0x0F00, l_Read.Length);
            Assert.Equal(l_Low, l_Read.Take(300));
            Assert.Equal(l_High, l_Read.Skip(0x0002FFA0 - 0x0F00));

            string[] l_Lines = File.ReadAllLines(l_File);
            // The last two hex digits of the second line, its checksum byte, are overwritten with
            // 00, so reading reports ERR_DATA_CORRUPTED.
            l_Lines[1] = l_Lines[1].Substring(0, l_Lines[1].Length - 2) + "00";
            File.WriteAllLines(l_File, l_Lines);
            Assert.Equal(FILE_CONVERTER.ERR_DATA_CORRUPTED, l_Converter.ReadFormFile(l_File, out l_Images));

            // This hand-written file holds one fixed record, four bytes of l_Low at 0x0010 and the
            // EOF line. It reads back as a four-byte image at 0x0010.
            File.WriteAllLines(l_File, new[] { ":0400000508000000EF", CIntelHexLine.GetDataHexLine(0x0010, l_Low, 4), CIntelHexLine.GetEOFHexLine() });
            Assert.Equal(FILE_CONVERTER.OK, l_Converter.ReadFormFile(l_File, out l_Images));
            Assert.Equal(l_Low.Take(4), l_Images[0x0010]);
            // One extra empty line after the EOF record makes the same file read as corrupted.
            File.AppendAllText(l_File, "\n");
            Assert.Equal(FILE_CONVERTER.ERR_DATA_CORRUPTED, l_Converter.ReadFormFile(l_File, out l_Images));
            // A missing path gives ERR_FILE_NOT_FOUND here, while CUDFUFileSerializer reports
            // ERR_INVALID_FILENAME for the same case.
            Assert.Equal(FILE_CONVERTER.ERR_FILE_NOT_FOUND, l_Converter.ReadFormFile(l_File + ".missing", out l_Images));
        }
        finally
        {
            File.Delete(l_File);
        }
    }

    [Fact]
    public void UdfuFileRoundTripAndCorruption()
    {
        string l_File = TempFile(".udfu");
        try
        {
            CUDFUFileImageConfig l_Config = CreateFileConfig(0x8000, 0x9000, "sensors/pressure");
            CUDFUFileSerializer l_Serializer = new CUDFUFileSerializer();
            Assert.Equal(UDFU_FILE_RESULT.OK, l_Serializer.WriteToFile(l_File, l_Config));

            CUDFUFileImageConfig l_Read;
            Assert.Equal(UDFU_FILE_RESULT.OK, l_Serializer.ReadFromFile(l_File, out l_Read));
            Assert.Equal("firmware", l_Read.Name);
            Assert.Equal("2.1.0.5", l_Read.Version.ToString());
            Assert.Equal("sensors/pressure", l_Read.DeviceGroups.Single().ToString());
            // The image bytes survive the round trip in the same order.
            Assert.Equal(l_Config.Images.Select(i => i.BinaryImage), l_Read.Images.Select(i => i.BinaryImage));
            Assert.Equal(0x8000u, l_Read.Images[0].udfuImage.StartAddress);
            Assert.True(l_Read.Images[0].udfuImage.Bootable);

            byte[] l_Binary = File.ReadAllBytes(l_File);
            Assert.Equal(UDFU_FILE_RESULT.OK, l_Serializer.ReadFromBinary(l_Binary, out l_Read));
            // Flipping one bit ten bytes before the end is caught, and the out config is left
            // null.
            l_Binary[l_Binary.Length - 10] ^= 0x01;
            Assert.Equal(UDFU_FILE_RESULT.ERR_DATA_CORRUPTED, l_Serializer.ReadFromBinary(l_Binary, out l_Read));
            Assert.Null(l_Read);
            Assert.Equal(UDFU_FILE_RESULT.ERR_INVALID_FILENAME, l_Serializer.ReadFromFile(l_File + ".missing", out l_Read));
        }
        finally
        {
            File.Delete(l_File);
        }
    }

    [Fact]
    public void BootloaderImageConfigRoundTripAndOverlap()
    {
        CUDFUImageConfig l_ImageConfig = new CUDFUImageConfig();
        Assert.Equal(UDFU_IMAGE_RESULT.OK, l_ImageConfig.Create(CreateFileConfig(0x8000, 0x9000, "sensors/pressure")));
        byte[] l_Binary = l_ImageConfig.ConvertToBootloaderImageConfig();
        // The bootloader form is 70 bytes in all. Read back, it lists only the application image,
        // not the data image.
        Assert.Equal(20 + 8 + 31 + 11, l_Binary.Length);

        // Thirty 0xFF bytes after the config are accepted when it is parsed.
        byte[] l_Stored = l_Binary.Concat(Enumerable.Repeat((byte)0xFF, 30)).ToArray();
        CUDFUImageConfig l_Read = new CUDFUImageConfig();
        Assert.Equal(UDFU_IMAGE_RESULT.OK, l_Read.Create(l_Stored));
        Assert.True(l_Read.IsValid);
        Assert.Equal("firmware", l_Read.Name);
        Assert.Equal("2.1.0.5", l_Read.Version.ToString());
        CUDFUImage l_Image = l_Read.Images.Single();
        Assert.Equal("application", l_Image.Name);
        Assert.Equal(0x8000u, l_Image.StartAddress);
        Assert.Equal(3000, l_Image.Size);
        Assert.Equal(UDFU_IMAGE_RESULT.OK, l_Read.Verify());

        // Flipping one bit in byte 1 gives ERR_DATA_CORRUPTED and clears IsValid on an object that
        // had parsed fine before.
        l_Stored[1] ^= 0x01;
        Assert.Equal(UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED, l_Read.Create(l_Stored));
        Assert.False(l_Read.IsValid);

        // The data image at 0x8100 lies inside the application's range, 0x8000 to 0x8BB8 (3000
        // bytes), but it is in storage 1, and the config is accepted.
        CUDFUFileImageConfig l_TwoStorages = CreateFileConfig(0x8000, 0x8100, "sensors/pressure", 1);
        Assert.Equal(UDFU_IMAGE_RESULT.OK, new CUDFUFileImageConfig().Create("two", l_TwoStorages.Version, l_TwoStorages.Images, l_TwoStorages.DeviceGroups));

        CUDFUFileImageConfig l_Overlapping = CreateFileConfig(0x8000, 0x8800, "sensors/pressure");
        // The data image's udfuImage is re-created with PERFOM_CHECK at 0x8800, inside 0x8000 to
        // 0x8BB8 in the same storage, so building the bootloader config reports
        // ERR_IMAGE_OVERLAPS.
        l_Overlapping.Images[1].udfuImage.Create(l_Overlapping.Images[1].udfuImage.CRC32, 0x8800, 100, 0, (byte)UDFU_IMAGE_FLAG.PERFOM_CHECK, "data", l_Overlapping.Version);
        Assert.Equal(UDFU_IMAGE_RESULT.ERR_IMAGE_OVERLAPS, new CUDFUImageConfig().Create(l_Overlapping));

        CUDFUFileImage l_Low = new CUDFUFileImage();
        l_Low.Create(Bytes(100, 3), 0x08000000, 0, (byte)UDFU_IMAGE_FLAG.BOOTABLE, "low", l_Overlapping.Version);
        CUDFUFileImage l_High = new CUDFUFileImage();
        l_High.Create(Bytes(100, 4), 0x90000000, 0, 0, "high", l_Overlapping.Version);
        // Images listed highest address first and 0x88000000 apart, more than int.MaxValue, are
        // still accepted.
        Assert.Equal(UDFU_IMAGE_RESULT.OK, new CUDFUFileImageConfig().Create("far", l_Overlapping.Version, new List<CUDFUFileImage> { l_High, l_Low }, l_Overlapping.DeviceGroups));
    }
}
