/*
 * Declares a contract, identified by a fixed Guid for COM interop, for setting a target address,
 * channel, timeout and network password, opening and closing a server connection and a PC
 * programming mode, and reading or writing data. Every method returns an int, and results come
 * back through out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace NRMP
{
    [Guid("518CCA22-A8B2-4d86-BE99-99490683E87F")]
    public interface IFpunetK5
    {
        int K5SetTargetAddr(String addr);
        int K5GetTargetAddr(out String addr);
        int K5SetTargetChannel(int channel);
        int K5GetTargetChannel(out int channel);
        int K5SetTimeout(int msec);
        int K5GetTimeout(out int msec);
        int K5SetNetPassword(byte[] pass);
        int K5StartServerConnect(bool blnEncription);
        int K5EndServerConnect();
        int K5StartPcprogMode();
        int K5EndPcprogMode();
        int K5GetCommonInfo(out byte[] info);
        int K5GetModelDepInfo(out byte[] info);
        int K5ConfirmPass(byte pass_type, byte[] pass);
        int K5ReadFpuData(byte cipher_seed, uint param, out byte[] fpu_data);
        int K5WriteFpuData(byte cipher_seed, uint param, byte[] fpu_data, bool time_adjust);
    }
}
