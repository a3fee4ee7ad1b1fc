/*
 * Tests build CXMLSettingsSection from an inline XML string, then read typed values by
 * slash-separated paths, narrow to child sections, write values back and check the SETTINGS_RESULT
 * code of each call. Each test makes its own instance from the same constant, so writes in one
 * test do not affect the other.
 */
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// The two CHANNEL siblings give GetSections a repeated name to collect.
    /// </summary>
    private const string XML = "<ROOT><DEVICE><ID>12</ID><NAME>pump</NAME><GAIN>1.5</GAIN></DEVICE>"
        + "<CHANNEL>a</CHANNEL><CHANNEL>b</CHANNEL></ROOT>";

    [Fact]
    public void TypedSettingsAndSections()
    {
        CXMLSettingsSection l_Settings = new CXMLSettingsSection(XML);
        int l_Id;
        // Leading and trailing slashes in a path are accepted, as is the bare form used below.
        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.GetSetting("/DEVICE/ID/", out l_Id));
        Assert.Equal(12, l_Id);
        double l_Gain;
        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.GetSetting("DEVICE/GAIN", out l_Gain));
        Assert.Equal(1.5, l_Gain);

        ISettingsSection l_Device;
        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.GetSection("DEVICE", out l_Device));
        string l_Name;
        Assert.Equal(SETTINGS_RESULT.OK, l_Device.GetSetting("NAME", out l_Name));
        Assert.Equal("pump", l_Name);
        ISettingsSection[] l_Channels;
        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.GetSections("CHANNEL", out l_Channels));
        Assert.Equal(2, l_Channels.Length);

        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.SetSetting("DEVICE/ID", 13));
        // LIMITS is absent from the XML, and the later OK read shows that SetSetting created the
        // path.
        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.SetSetting("LIMITS/MAX", 2.25f));
        float l_Max;
        l_Settings.GetSetting("DEVICE/ID", out l_Id);
        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.GetSetting("LIMITS/MAX", out l_Max));
        Assert.Equal(13, l_Id);
        Assert.Equal(2.25f, l_Max);

        // The mean of 1 and 3 is 2, and the variance is ((1-2)² + (3-2)²) / 2 = 1, as asserted
        // below.
        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.SetSetting("CAL/OFFSET", new CMeanValue(new float[] { 1, 3 })));
        CMeanValue l_Mean;
        Assert.Equal(SETTINGS_RESULT.OK, l_Settings.GetSetting("CAL/OFFSET/", out l_Mean));
        Assert.Equal(2.0, l_Mean.Value);
        Assert.Equal(1.0, l_Mean.Variance);
    }

    [Fact]
    public void MissingAndMalformedSettings()
    {
        CXMLSettingsSection l_Settings = new CXMLSettingsSection(XML);
        int l_Value;
        Assert.Equal(SETTINGS_RESULT.ERR_SECTION_NOT_FOUND, l_Settings.GetSetting("DEVICE/MISSING", out l_Value));
        // "pump" does not parse as an int, so this returns a format error rather than not-found.
        Assert.Equal(SETTINGS_RESULT.ERR_INVALID_SETTINGS_FORMAT, l_Settings.GetSetting("DEVICE/NAME", out l_Value));
        byte l_Byte;
        l_Settings.SetSetting("DEVICE/ID", 300);
        // 300 is above byte's maximum of 255, so this read fails with ERR_GENERAL.
        Assert.Equal(SETTINGS_RESULT.ERR_GENERAL, l_Settings.GetSetting("DEVICE/ID", out l_Byte));
        CMeanValue l_Mean;
        // Reading a mean value from DEVICE, which holds ID, NAME and GAIN, returns
        // ERR_SECTION_NOT_FOUND and leaves the out value null.
        Assert.Equal(SETTINGS_RESULT.ERR_SECTION_NOT_FOUND, l_Settings.GetSetting("DEVICE", out l_Mean));
        Assert.Null(l_Mean);
    }
}
