using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NRMP;
using Xunit;

public class NrmpDeviceFixture : IDisposable
{
    /// <summary>
    /// 4397 bytes, three times 1460 plus 17, so the image is not a whole multiple of 1460.
    /// </summary>
    public readonly byte[] Image = Enumerable.Range(0, 1460 * 3 + 17).Select(i => (byte)(i * 13 + 5)).ToArray();
    readonly Process device;
    readonly string imageFile = Path.GetTempFileName();

    public NrmpDeviceFixture()
    {
        File.WriteAllBytes(imageFile, Image);
        device = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NrmpDevice.exe") + "\" --address 127.0.0.1 --channel 3"
            + " --netpass 414243444546 --readpass 313233343536 --writepass 373839303132 --common 0A0B0C --model 0D0E --image \"" + imageFile + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true });
        // Waits until the device reports that it is listening, so no test connects before the
        // listener is open.
        while (!device.StandardOutput.ReadLine().StartsWith("listening")) { }
        // Drains the rest of the device's output in the background, so its per-request console
        // lines cannot fill the pipe and stall it.
        device.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
    }

    public void Dispose()
    {
        device.Kill();
        File.Delete(imageFile);
    }
}

public class NrmpTests : IClassFixture<NrmpDeviceFixture>
{
    const int ERR_COMMNICATION = 0x09, ERR_AUTHENTICATION = 0x0b, ERR_DATA_TYPE = 0x0c, ERR_ADDRESS_RANGE = 0x0e, ERR_DATA_INTERGRITY = 0x0f;
    static readonly byte[] NetPass = { 0x41, 0x42, 0x43, 0x44, 0x45, 0x46 };
    readonly NrmpDeviceFixture device;

    public NrmpTests(NrmpDeviceFixture device) { this.device = device; }

    /// <summary>
    /// Channel 3 and NetPass match the fixture's --channel and --netpass. The device answers a
    /// request for any other channel with a targeting error.
    /// </summary>
    static FpunetK5 Connect(bool encryption = true)
    {
        FpunetK5 k5 = new FpunetK5();
        k5.K5SetTargetAddr("127.0.0.1");
        k5.K5SetTargetChannel(3);
        k5.K5SetTimeout(5000);
        k5.K5SetNetPassword(NetPass);
        Assert.Equal(0, k5.K5StartServerConnect(encryption));
        return k5;
    }

    [Fact]
    public void TargetSettingsAreKept()
    {
        FpunetK5 k5 = new FpunetK5();
        string addr; int channel, msec; byte[] pass;
        Assert.Equal(0, k5.K5SetTargetAddr("127.0.0.1"));
        Assert.Equal(0, k5.K5GetTargetAddr(out addr));
        Assert.Equal("127.0.0.1", addr);
        Assert.Equal(0, k5.K5SetTargetChannel(7));
        Assert.Equal(0, k5.K5GetTargetChannel(out channel));
        Assert.Equal(7, channel);
        Assert.Equal(0, k5.K5SetTimeout(1234));
        Assert.Equal(0, k5.K5GetTimeout(out msec));
        Assert.Equal(1234, msec);
        Assert.Equal(0, k5.K5SetNetPassword(NetPass));
        Assert.Equal(0, k5.K5GetNetPassword(out pass));
        Assert.Equal(NetPass, pass);

        // A rejected empty address also drops the one set before it, so the following get fails
        // and gives null.
        Assert.Equal(ERR_ADDRESS_RANGE, k5.K5SetTargetAddr(""));
        Assert.Equal(ERR_DATA_TYPE, k5.K5GetTargetAddr(out addr));
        Assert.Null(addr);
        Assert.Equal(ERR_DATA_INTERGRITY, k5.K5SetNetPassword(null));
    }

    [Fact]
    public void ConnectsAndDisconnects()
    {
        FpunetK5 k5 = Connect();
        Assert.Equal(0, k5.K5EndServerConnect());

        FpunetK5 none = new FpunetK5();
        none.K5SetTargetAddr("127.0.0.2");
        Assert.Equal(ERR_COMMNICATION, none.K5StartServerConnect(true));
    }

    [Fact]
    public void TakesAnAnswerThatArrivesInPieces()
    {
        TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.3"), 51003);
        listener.Start();
        Task peer = Task.Run(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                // The request is 14 bytes: the 12-byte header and a 2-byte parameter. The answer
                // repeats the request's sequence bytes 6 and 7 and sets the flag to 1 (plain). It
                // carries opcode 0x8020, the answer to 0x0020, and a 2-byte result of 0.
                byte[] request = new byte[14];
                for (int n = 0; n < request.Length; n += stream.Read(request, n, request.Length - n)) { }
                byte[] answer = { 0x4e, 0x52, 0x4d, 0x50, 1, 0, request[6], request[7], 0x20, 0x80, 2, 0, 0, 0 };
                // The first 6 bytes go out, then the rest after 300 ms, well within the 3000 ms
                // timeout, so the client must join two reads into one frame.
                stream.Write(answer, 0, 6);
                Thread.Sleep(300);
                stream.Write(answer, 6, answer.Length - 6);
                // Waits for the client's next request or its close before the connection is
                // disposed.
                stream.Read(request, 0, request.Length);
            }
        });
        FpunetK5 k5 = new FpunetK5();
        k5.K5SetTargetAddr("127.0.0.3");
        k5.K5SetTimeout(3000);
        Assert.Equal(0, k5.K5StartServerConnect(false));
        Assert.Equal(0, k5.K5StartPcprogMode());
        k5.K5EndServerConnect();
        peer.Wait();
        listener.Stop();
    }

    [Fact]
    public void ReadsInformationAndSwitchesProgrammingMode()
    {
        FpunetK5 k5 = Connect();
        byte[] info;
        Assert.Equal(0, k5.K5GetCommonInfo(out info));
        // Only the leading bytes are compared with the fixture's --common and --model values.
        Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C }, info.Take(3));
        Assert.Equal(0, k5.K5GetModelDepInfo(out info));
        Assert.Equal(new byte[] { 0x0D, 0x0E }, info.Take(2));
        Assert.Equal(0, k5.K5StartPcprogMode());
        Assert.Equal(0, k5.K5EndPcprogMode());

        // A wrong network password on a live connection makes the next information read fail with
        // the authentication error. The device gives that error only from its password checks.
        k5.K5SetNetPassword(new byte[] { 1, 2, 3, 4, 5, 6 });
        Assert.Equal(ERR_AUTHENTICATION, k5.K5GetCommonInfo(out info));
        Assert.Null(info);
        k5.K5EndServerConnect();
    }

    [Fact]
    public void ConfirmsPasswords()
    {
        FpunetK5 k5 = Connect();
        // Kind 1 is checked against the read password and kind 2 against the overwrite password.
        // Kind 3 is refused as a data type error.
        Assert.Equal(0, k5.K5ConfirmPass(1, new byte[] { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36 }));
        Assert.Equal(0, k5.K5ConfirmPass(2, new byte[] { 0x37, 0x38, 0x39, 0x30, 0x31, 0x32 }));
        Assert.Equal(ERR_AUTHENTICATION, k5.K5ConfirmPass(1, new byte[] { 0x37, 0x38, 0x39, 0x30, 0x31, 0x32 }));
        Assert.Equal(ERR_DATA_TYPE, k5.K5ConfirmPass(3, NetPass));
        k5.K5EndServerConnect();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReadsTheDataInBlocks(bool encryption)
    {
        // Runs once with encryption and once without; either way the blocks must join into exactly
        // the fixture image.
        FpunetK5 k5 = Connect(encryption);
        byte[] data;
        Assert.Equal(0, k5.K5ReadFpuData(0, 0, out data));
        Assert.Equal(device.Image, data);
        k5.K5EndServerConnect();
    }

    [Fact]
    public void WritesTheDataThatALaterReadReturns()
    {
        FpunetK5 k5 = Connect();
        // XOR with 0x5A changes every byte, so a read that returned the old image would fail.
        byte[] written = device.Image.Select(b => (byte)(b ^ 0x5A)).ToArray(), data;
        Assert.Equal(0, k5.K5WriteFpuData(0, 0, written, false));
        Assert.Equal(0, k5.K5ReadFpuData(0, 0, out data));
        Assert.Equal(written, data);
        // Puts the fixture image back, because the device and its image outlive this test.
        Assert.Equal(0, k5.K5WriteFpuData(0, 0, device.Image, false));
        k5.K5EndServerConnect();
    }
}
