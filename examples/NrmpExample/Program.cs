/*
 * Example caller of NRMP.FpunetK5: reads a device's data, writes it back with one byte changed and
 * reads it again, printing each return code and the length and sum of the data.
 * Usage: NrmpExample ADDRESS [NETPASS READPASS WRITEPASS] (passwords as 12 hex digits)
 */
using System;
using System.Linq;
using NRMP;

static class Program
{
    /// <summary>
    /// Parses exactly the first 12 hex characters into 6 bytes, so "0A0B0C0D0E0F" gives 10 through
    /// 15; shorter text throws, and characters after the twelfth are ignored.
    /// </summary>
    static byte[] Hex(string text) { return Enumerable.Range(0, 6).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray(); }

    /// <summary>
    /// Returns the code unchanged, so a call can be printed and tested in one expression.
    /// </summary>
    static int Show(string step, int ret) { Console.WriteLine("{0}: {1}", step, ret); return ret; }

    static void ShowData(string step, byte[] data)
    {
        // Null data prints nothing; the sum is masked to 16 bits, so bytes 0xFF and 0x02 print as
        // 0101.
        if (data != null) Console.WriteLine("{0}: {1} bytes, sum {2:X4}", step, data.Length, data.Sum(b => b) & 0xffff);
    }

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: NrmpExample ADDRESS [NETPASS READPASS WRITEPASS]");
            return 1;
        }
        IFpunetK5 k5 = new FpunetK5();
        Show("K5SetTargetAddr", k5.K5SetTargetAddr(args[0]));
        Show("K5SetTimeout", k5.K5SetTimeout(3000));
        if (args.Length > 1) Show("K5SetNetPassword", k5.K5SetNetPassword(Hex(args[1])));
        // Only a failed connection stops the run; every other failing step is printed and the
        // sequence goes on.
        if (Show("K5StartServerConnect", k5.K5StartServerConnect(true)) != 0) return 1;

        byte[] info, data, again;
        Show("K5GetCommonInfo", k5.K5GetCommonInfo(out info));
        // info is reused, so only this second answer is kept.
        Show("K5GetModelDepInfo", k5.K5GetModelDepInfo(out info));
        Show("K5StartPcprogMode", k5.K5StartPcprogMode());
        Show("K5ConfirmPass(read)", k5.K5ConfirmPass(1, Hex(args.Length > 2 ? args[2] : "313131313131")));
        Show("K5ReadFpuData", k5.K5ReadFpuData(0, 0, out data));
        ShowData("read", data);
        if (data != null && data.Length > 0)
        {
            // byte ++ wraps 255 to 0 in the default unchecked context.
            data[0]++;
            Show("K5ConfirmPass(write)", k5.K5ConfirmPass(2, Hex(args.Length > 3 ? args[3] : "323232323232")));
            Show("K5WriteFpuData", k5.K5WriteFpuData(0, 0, data, false));
            ShowData("written", data);
            // A separate array keeps the written data, so the two sums can be compared.
            Show("K5ReadFpuData", k5.K5ReadFpuData(0, 0, out again));
            ShowData("read again", again);
        }
        Show("K5EndPcprogMode", k5.K5EndPcprogMode());
        Show("K5EndServerConnect", k5.K5EndServerConnect());
        return 0;
    }
}
