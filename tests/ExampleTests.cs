using System;
using System.IO;
using Xunit;

public class ExampleTests
{
    private static int Run(string p_HexLines, out string p_Output)
    {
        string l_File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hex");
        File.WriteAllText(l_File, p_HexLines);
        TextWriter l_Console = Console.Out;
        StringWriter l_Output = new StringWriter();
        Console.SetOut(l_Output);
        try
        {
            return Program.Main(new[] { l_File, "0x8000", "3.1.0.0" });
        }
        finally
        {
            Console.SetOut(l_Console);
            p_Output = l_Output.ToString();
            File.Delete(l_File);
            // Any .udfu file with the same base name is deleted too. File.Delete does nothing when
            // that file does not exist.
            File.Delete(Path.ChangeExtension(l_File, ".udfu"));
        }
    }

    [Fact]
    public void HexFileIsFlashedToTheDevice()
    {
        string l_Output;
        Assert.Equal(0, Run(":10000000000102030405060708090A0B0C0D0E0F78\n:00000001FF\n", out l_Output));
        Assert.Contains("firmware 1.0.0.0, mode APPLICATION", l_Output);
        Assert.Contains("Image 2 of 2: 100%", l_Output);
        Assert.Contains("Firmware now: 3.1.0.0", l_Output);
    }

    [Fact]
    public void MalformedHexLineIsReported()
    {
        string l_Output;
        // Only the first record's final checksum byte differs from the good input, 77 instead of
        // 78, and Main returns 1.
        Assert.Equal(1, Run(":10000000000102030405060708090A0B0C0D0E0F77\n:00000001FF\n", out l_Output));
        Assert.Contains("failed: ERR_DATA_CORRUPTED", l_Output);
    }
}
