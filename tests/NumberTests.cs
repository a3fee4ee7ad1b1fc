/*
 * Tests parsing, building, comparing and serializing serial, part and version numbers and device
 * groups. RoundTrip serializes an object into a 64-byte buffer and reads only the bytes written
 * back into a fresh object.
 */
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class NumberTests
{
    private static T RoundTrip<T>(T p_Object) where T : ISerializable, new()
    {
        byte[] l_Buffer = new byte[64];
        int l_Written;
        CArchive.SerializeToBuffer(p_Object, l_Buffer, l_Buffer.Length, out l_Written);
        T l_Read = new T();
        CArchive.DeserializeFromBuffer(l_Read, l_Buffer, l_Written);
        return l_Read;
    }

    [Fact]
    public void SerialNumberIsBuiltAndParsedWithItsCheckDigit()
    {
        CSerialNumber l_Serial = new CSerialNumber();
        Assert.Equal(SERIAL_NUMBER_RESULT.OK, l_Serial.Create(1234, 2011, 1, 42));
        // Device ID 1234, January 2011 and plain number 42 give 1234AG500042. Parsing the
        // lower-case form yields the same fields and an equal object.
        Assert.Equal("1234AG500042", l_Serial.ToString());

        CSerialNumber l_Parsed = new CSerialNumber();
        Assert.Equal(SERIAL_NUMBER_RESULT.OK, l_Parsed.Create("1234ag500042"));
        Assert.Equal(1234u, l_Parsed.DeviceID);
        Assert.Equal(2011u, l_Parsed.ProductionYear);
        Assert.Equal(1u, l_Parsed.ProductionMonth);
        Assert.Equal(42u, l_Parsed.PlainSerialNumber);
        Assert.True(l_Parsed == l_Serial);
    }

    [Fact]
    public void SerialNumberErrors()
    {
        CSerialNumber l_Serial = new CSerialNumber();
        // Changing one character, 5 to 6, or adding a leading x makes parsing fail. A device ID of
        // 100000 and a plain number of 100000 are each rejected with their own result.
        Assert.Equal(SERIAL_NUMBER_RESULT.ERR_PARSE, l_Serial.Create("1234AG600042"));
        Assert.Equal(SERIAL_NUMBER_RESULT.ERR_PARSE, l_Serial.Create("x1234AG500042"));
        Assert.Equal(SERIAL_NUMBER_RESULT.ERR_INVALID_DEVICE_ID, l_Serial.Create(100000, 2011, 1, 42));
        Assert.Equal(SERIAL_NUMBER_RESULT.ERR_OUT_OF_RANGE, l_Serial.Create(12345, 2011, 1, 100000));
    }

    [Fact]
    public void PartNumberIsParsed()
    {
        CPartNumber l_Part = new CPartNumber();
        Assert.Equal(PART_NUMBER_RESULT.OK, l_Part.Create("AB12 345.678-90"));
        Assert.True(l_Part.Valid);
        Assert.Equal("AB12", l_Part.DeviceId);
        Assert.Equal("678", l_Part.PartNumber1);
        Assert.Equal("AB12 345.678-90", l_Part.ToString());
        // Swapping the dot and the dash fails with ERR_INVALID_PARAM and clears Valid, even though
        // the object had parsed before.
        Assert.Equal(PART_NUMBER_RESULT.ERR_INVALID_PARAM, l_Part.Create("AB12 345-678.90"));
        Assert.False(l_Part.Valid);
    }

    [Fact]
    public void VersionNumberParsesComparesAndSerializes()
    {
        CVersionNumber l_Version = new CVersionNumber();
        Assert.Equal(VERSION_NUMBER_RESULT.OK, l_Version.Create("1.2.10.0"));
        CVersionNumber l_Older = new CVersionNumber();
        l_Older.Create(1, 2, 9, 7);
        Assert.True(l_Version > l_Older);
        Assert.True(l_Older < l_Version);
        Assert.False(l_Version == l_Older);
        Assert.True(l_Version != null);

        CVersionNumber l_Read = RoundTrip(l_Version);
        Assert.Equal("1.2.10.0", l_Read.ToString());
        Assert.True(l_Read == l_Version);

        // Three parts are too few, and the failed Create marks as invalid an object that had
        // round-tripped fine.
        Assert.Equal(VERSION_NUMBER_RESULT.ERR_PARSE, l_Read.Create("1.2.3"));
        Assert.True(l_Read.IsInvalid);
    }

    [Fact]
    public void DeviceGroupParsesComparesIgnoringCaseAndSerializes()
    {
        CDeviceGroup l_Group = new CDeviceGroup();
        Assert.Equal(DEVICE_DESCRIPTION_RESULT.OK, l_Group.Create("Sensors/Pressure/V2"));
        // Only the first slash splits the name: Group is "Sensors" and Device is the rest,
        // "Pressure/V2".
        Assert.Equal("Sensors", l_Group.Group);
        Assert.Equal("Pressure/V2", l_Group.Device);

        CDeviceGroup l_Other = new CDeviceGroup();
        l_Other.Create("SENSORS/pressure/v2");
        Assert.True(l_Group == l_Other);
        // Equality ignores case, and a group that was never created is not equal to this one. The
        // round trip returns the name lowercased.
        Assert.False(l_Group == new CDeviceGroup());

        Assert.Equal("sensors/pressure/v2", RoundTrip(l_Group).ToString());
    }
}
