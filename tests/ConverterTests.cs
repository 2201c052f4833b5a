/*
 * Tests a command-line converter. Each test writes a firmware text file of header lines and Intel
 * HEX records, runs the converter under Mono on that file, and compares what it prints and the
 * files it leaves behind. Rec builds the records, Run supplies the file and the process settings,
 * and Bytes and Output give the expected and actual bytes. Each successful run prints the path of
 * a new numbered output folder, and the tests match that path by its ending. xUnit makes a new
 * instance per test, so each test gets its own temporary folder, created in the constructor and
 * deleted with its contents in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ConverterTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "conv" + Guid.NewGuid().ToString("N"));

    public ConverterTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Builds one Intel HEX line: the byte count, the high and low address bytes, the record type
    /// and the data, then a checksum, which is the low byte of the negated sum of all of these. For
    /// Rec(0, 1) the bytes are 00 00 00 01, their sum is 1 and -1 &amp; 255 is 255, giving
    /// ":00000001FF", the end-of-file record. Rec(0, 4, 8, 0) is an extended linear address record
    /// that sets the upper address bits to 0x0800.
    /// </summary>
    static string Rec(int addr, int type, params int[] data)
    {
        var b = new[] { data.Length, addr >> 8, addr & 255, type }.Concat(data).ToList();
        b.Add(-b.Sum() & 255);
        return ":" + string.Concat(b.Select(x => x.ToString("X2")));
    }

    static int[] Range(int start, int count) { return Enumerable.Range(start, count).ToArray(); }

    /// <summary>
    /// Writes the lines with CRLF endings as fw.hex in the test folder, runs the converter with arg
    /// as its command line and that folder as its working directory, and returns everything it
    /// printed.
    /// </summary>
    string Run(string arg, params string[] lines)
    {
        File.WriteAllText(Path.Combine(dir, "fw.hex"), string.Join("\r\n", lines) + "\r\n");
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConsoleApplication1.exe") + "\" " + arg)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = dir
        };
        psi.EnvironmentVariables["TMPDIR"] = dir;
        // MONO_IOMAP=all lets Mono accept backslash paths and differences in letter case.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = Process.Start(psi))
        {
            // Standard input is closed at once, so any console read sees end of input instead of
            // holding the test.
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    byte[] Output(string folder, string name) { return File.ReadAllBytes(Path.Combine(dir, "Zalnodor.KPT-100", folder, name)); }

    static byte[] Bytes(string text, params int[] data) { return Encoding.ASCII.GetBytes(text).Concat(data.Select(x => (byte)x)).ToArray(); }

    [Fact]
    public void ConvertsSegmentsIntoCommandBinaryAndCheckFile()
    {
        // The first segment is 24 bytes at 0x08000000, from two adjacent records. The second is 8
        // bytes at 0x08010020, which is base 0x0801 shifted up 16 bits plus 0x20. The #bin lines
        // show these addresses and the lengths in hex (0x18 = 24, 8).
        string[] hex = { "!KPT-100 FIRMWARE", "%SEG1", Rec(0, 4, 8, 0), Rec(0, 0, Range(0, 16)), Rec(0x10, 0, Range(16, 8)), Rec(0, 1),
            "%SEG2", Rec(0, 4, 8, 1), Rec(0x20, 0, Range(0xA0, 4)), Rec(0x24, 0, Range(0xB0, 4)), Rec(0, 1), "$END" };
        Assert.EndsWith("f000\\", Run("fw.hex", hex));
        byte[] expected = Bytes("#command\r\n!KPT-100 FIRMWARE\r\n%SEG1\r\n#end\r\n#bin $08000000 &00000018\r\n\r\n", Range(0, 24))
            .Concat(Bytes("\r\n\r\n#end\r\n#command\r\n%SEG2\r\n#end\r\n#bin $08010020 &00000008\r\n\r\n", 0xA0, 0xA1, 0xA2, 0xA3, 0xB0, 0xB1, 0xB2, 0xB3))
            .Concat(Bytes("\r\n\r\n#end\r\n$END\r\n#end\r\n#EOF\r\n")).ToArray();
        Assert.Equal(expected, Output("f000", "binary_firmware.bin"));
        // The check file holds only the first segment's text lines and then an @ line, whose value
        // is taken as given.
        Assert.Equal("!KPT-100 FIRMWARE\r\n%SEG1\r\n@2790\r\n", Encoding.ASCII.GetString(Output("f000", "FirmCheck.bin")));

        // A second run on the same input writes identical content to the next folder number.
        Assert.EndsWith("f001\\", Run("fw.hex", hex));
        Assert.Equal(expected, Output("f001", "binary_firmware.bin"));

        // Lines after the closing line are not read.
        Assert.EndsWith("f002\\", Run("fw.hex", hex.Concat(new[] { "$MORE" }).ToArray()));
        Assert.Equal(expected, Output("f002", "binary_firmware.bin"));
        Assert.Equal("!KPT-100 FIRMWARE\r\n%SEG1\r\n@2790\r\n", Encoding.ASCII.GetString(Output("f002", "FirmCheck.bin")));
    }

    [Fact]
    public void ReportsErrorsAndTakesAFileThatStartsWithRecords()
    {
        Assert.Equal("Can't open this program file.", Run(""));
        Assert.Equal("Can't open the firmware file.", Run("missing.hex"));
        // Here the second data record goes back from address 0x10 to 0.
        Assert.Equal("Address is Wrong or Break Buffer.", Run("fw.hex", "!X", "%S", Rec(0, 4, 8, 0), Rec(0x10, 0, 1, 2), Rec(0, 0, 3, 4), Rec(0, 1), "$END"));
        // Here the two segments hold 2 and 4 bytes.
        Assert.Equal("Data length is Wrong.", Run("fw.hex", "!X", "%S", Rec(0, 4, 8, 0), Rec(0, 0, 1, 2), Rec(0, 1), Rec(0, 4, 8, 1), Rec(0, 0, 1, 2, 3, 4), Rec(0, 1), "$END"));
        // A segment with a gap spans more bytes than its records hold.
        Assert.Equal("Data length is Wrong.", Run("fw.hex", "!X", "%S", Rec(0, 4, 8, 0), Rec(0, 0, 1, 2), Rec(0, 4, 8, 1), Rec(0, 0, 3, 4), Rec(0, 1), "$END"));

        // With no header lines, the output has no #command block and starts at #bin. The folder
        // name is cut from the printed path, which ends in a backslash.
        string folder = Run("fw.hex", Rec(0, 4, 8, 0), Rec(0, 0, Range(0, 16)), Rec(0, 1), "$END");
        Assert.Equal(Bytes("#bin $08000000 &00000010\r\n\r\n", Range(0, 16)).Concat(Bytes("\r\n\r\n#end\r\n$END\r\n#end\r\n#EOF\r\n")).ToArray(),
            Output(folder.Substring(folder.Length - 5, 4), "binary_firmware.bin"));
    }
}
