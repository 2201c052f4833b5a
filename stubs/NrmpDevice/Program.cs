/*
 * STAND-IN for the radio device that NRMP.FpunetK5 programs. It is not the device: it plays one
 * over TCP so the library can be run and tested here. Written from the library's own frame code
 * (WriteNrmpData, RxAnalyze, TcpIpClient.ReadCallback).
 *
 * A frame is "NRMP", LE16 encryption flag (0 encrypted, 1 plain), LE16 sequence, LE16 opcode,
 * LE16 parameter length, then the parameters. When encrypted, every byte from offset 8 is XORed
 * with the key stream that starts from the two sequence bytes. Each request is answered with
 * opcode | 0x8000, the same sequence and flag, and parameters that start with the LE16 result.
 *
 * Usage: NrmpDevice [--address A] [--channel N] [--netpass HEX] [--readpass HEX] [--writepass HEX]
 *                   [--common HEX] [--model HEX] [--image FILE]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NrmpDevice
{
    static class Program
    {
        const int PORT = 51003;
        const int ERR_NO = 0x0000, ERR_OPCODE = 0x0001, ERR_TARGETING = 0x000a, ERR_AUTHENTICATION = 0x000b, ERR_DATA_INTERGRITY = 0x000f;

        static int channel = 0;
        static byte[] netPass = Hex("FFFFFFFFFFFF");
        static byte[] readPass = Hex("313131313131");
        static byte[] writePass = Hex("323232323232");
        static byte[] commonInfo = Hex("0100434F4D4D4F4E2D494E464F");
        static byte[] modelInfo = Hex("02004D4F44454C2D494E464F");
        static byte[] image;
        static bool progMode = false;
        static int ident = 0;
        static byte[] writeBuffer;

        static int Main(string[] args)
        {
            string address = "127.0.0.1";
            image = Enumerable.Range(0, 1460 * 3 + 500).Select(i => (byte)(i * 7 + 3)).ToArray();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--address": address = v; break;
                    case "--channel": channel = int.Parse(v); break;
                    case "--netpass": netPass = Hex(v); break;
                    case "--readpass": readPass = Hex(v); break;
                    case "--writepass": writePass = Hex(v); break;
                    case "--common": commonInfo = Hex(v); break;
                    case "--model": modelInfo = Hex(v); break;
                    case "--image": image = File.ReadAllBytes(v); break;
                    default: Console.WriteLine("unknown option " + args[i]); return 1;
                }
            }

            Console.WriteLine("NRMP device STAND-IN (not a radio): plays the device for NRMP.FpunetK5");
            Console.WriteLine("channel {0}, network password {1}, read password {2}, overwrite password {3}",
                channel, Text(netPass), Text(readPass), Text(writePass));
            Console.WriteLine("common info {0}, model info {1}, image {2} bytes, sum {3:X4}",
                Text(commonInfo), Text(modelInfo), image.Length, Sum(image));

            TcpListener listener = new TcpListener(IPAddress.Parse(address), PORT);
            listener.Start();
            Console.WriteLine("listening on {0}:{1}", address, PORT);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("connected");
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException) { }
                    Console.WriteLine("disconnected");
                }
            }
        }

        static void Serve(NetworkStream stream)
        {
            byte[] header = new byte[12];
            while (ReadFully(stream, header, 12))
            {
                bool encrypted = header[4] + header[5] * 256 != 1;
                byte[] key = encrypted ? Key(header[6], header[7], 12 + 65535) : null;
                byte[] plainHeader = (byte[])header.Clone();
                if (encrypted) Xor(plainHeader, 8, 12, key);
                int length = Le16(plainHeader, 10);
                byte[] frame = new byte[12 + length];
                Array.Copy(header, frame, 12);
                if (!ReadFully(stream, frame, length, 12)) return;
                if (encrypted) Xor(frame, 8, frame.Length, key);

                int opcode = Le16(frame, 8);
                List<byte> answer = Answer(opcode, frame.Skip(12).ToArray());
                Console.WriteLine("request {0:X4} ({1} bytes) -> result {2:X4}", opcode, length, answer[0] + answer[1] * 256);

                byte[] reply = new byte[12 + answer.Count];
                Array.Copy(header, reply, 8);
                Put(reply, 8, opcode | 0x8000, 2);
                Put(reply, 10, answer.Count, 2);
                answer.CopyTo(reply, 12);
                if (encrypted) Xor(reply, 8, reply.Length, key);
                stream.Write(reply, 0, reply.Length);
            }
        }

        static List<byte> Answer(int opcode, byte[] p)
        {
            switch (opcode)
            {
                case 0x0020: // programming mode start
                case 0x0021: // programming mode end
                    if (Le16(p, 0) != channel) return Result(ERR_TARGETING);
                    progMode = opcode == 0x0020;
                    Console.WriteLine("programming mode {0}", progMode ? "on" : "off");
                    return Result(ERR_NO);
                case 0x0030: return Password(p, netPass);
                case 0x0031: return Password(p, readPass);
                case 0x0032: return Password(p, writePass);
                case 0x0040:
                case 0x0041:
                    if (Le16(p, 0) != channel) return Result(ERR_TARGETING);
                    return Result(ERR_NO, opcode == 0x0040 ? commonInfo : modelInfo);
                case 0x0042: // read preparation: ident, total length, sum
                    if (Le16(p, 2) != channel) return Result(ERR_TARGETING);
                    return Result(ERR_NO, Field(++ident, 2), Field(image.Length, 4), Field(Sum(image), 2));
                case 0x0044: // read block: ident, offset, length, data
                {
                    int offset = Le32(p, 2), length = Le16(p, 6);
                    if (Le16(p, 0) != ident || offset < 0 || offset + length > image.Length) return Result(ERR_DATA_INTERGRITY, Field(Le16(p, 0), 2));
                    return Result(ERR_NO, Field(ident, 2), Field(offset, 4), Field(length, 2), image.Skip(offset).Take(length).ToArray());
                }
                case 0x0043: // write transfer start
                    if (Le16(p, 2) != channel) return Result(ERR_TARGETING);
                    writeBuffer = new byte[Le32(p, 4)];
                    return Result(ERR_NO, Field(++ident, 2));
                case 0x0045: // write block
                {
                    int offset = Le32(p, 2), length = Le16(p, 6);
                    if (writeBuffer == null || Le16(p, 0) != ident || offset < 0 || offset + length > writeBuffer.Length) return Result(ERR_DATA_INTERGRITY, Field(ident, 2));
                    Array.Copy(p, 8, writeBuffer, offset, length);
                    return Result(ERR_NO, Field(ident, 2));
                }
                case 0x0046: // write run: stored only when length and sum match
                    if (writeBuffer == null || Le16(p, 0) != ident || Le32(p, 2) != writeBuffer.Length || Le16(p, 6) != Sum(writeBuffer))
                        return Result(ERR_DATA_INTERGRITY, Field(ident, 2));
                    image = writeBuffer;
                    writeBuffer = null;
                    Console.WriteLine("image written: {0} bytes, sum {1:X4}", image.Length, Sum(image));
                    return Result(ERR_NO, Field(ident, 2));
                default:
                    return Result(ERR_OPCODE);
            }
        }

        static List<byte> Password(byte[] p, byte[] expected)
        {
            if (Le16(p, 0) != channel) return Result(ERR_TARGETING);
            return Result(p.Skip(2).Take(6).SequenceEqual(expected) ? ERR_NO : ERR_AUTHENTICATION);
        }

        static List<byte> Result(int code, params byte[][] fields)
        {
            List<byte> answer = new List<byte>(Field(code, 2));
            foreach (byte[] f in fields) answer.AddRange(f);
            return answer;
        }

        static byte[] Key(byte seqLow, byte seqHigh, int length)
        {
            byte[] key = new byte[length];
            key[6] = (byte)(seqLow + seqHigh + 0x59);
            key[7] = (byte)(key[6] * 71 + 7);
            for (int i = 8; i < length; i++) key[i] = (byte)(key[i - 1] * 71 + i);
            return key;
        }

        static void Xor(byte[] data, int from, int to, byte[] key)
        {
            for (int i = from; i < to; i++) data[i] ^= key[i];
        }

        static int Sum(byte[] data)
        {
            ushort sum = 0;
            foreach (byte b in data) sum += b;
            return sum;
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count, int start = 0)
        {
            for (int done = 0; done < count;)
            {
                int n = stream.Read(buffer, start + done, count - done);
                if (n <= 0) return false;
                done += n;
            }
            return true;
        }

        static byte[] Field(int value, int size)
        {
            byte[] b = new byte[size];
            Put(b, 0, value, size);
            return b;
        }

        static void Put(byte[] data, int index, int value, int size)
        {
            for (int i = 0; i < size; i++) data[index + i] = (byte)(value >> (8 * i));
        }

        static int Le16(byte[] data, int index) { return data.Length < index + 2 ? -1 : data[index] | data[index + 1] << 8; }

        static int Le32(byte[] data, int index) { return data.Length < index + 4 ? -1 : data[index] | data[index + 1] << 8 | data[index + 2] << 16 | data[index + 3] << 24; }

        static byte[] Hex(string text) { return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray(); }

        static string Text(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }
    }
}
