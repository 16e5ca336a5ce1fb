// Stands in for the PCSC package: the calls into Debian's libpcsclite that the stand-in makes.
// pcsc-lite on 64-bit Linux: DWORD and LONG are 8 bytes, and so are SCARDCONTEXT and SCARDHANDLE.
using System.Runtime.InteropServices;
using PCSC.Exceptions;

namespace PCSC
{
    internal static class Native
    {
        private const string Lib = "libpcsclite.so.1";

        public const long Cancelled = 0x80100002;
        public const long NoReadersAvailable = 0x8010002E;
        public const ulong Infinite = 0xFFFFFFFF;
        public const ulong StateChanged = 0x2;
        public const ulong StatePresent = 0x20;

        [StructLayout(LayoutKind.Sequential, Size = 80)]
        public struct ReaderState
        {
            public IntPtr Reader;
            public IntPtr UserData;
            public ulong CurrentState;
            public ulong EventState;
            // cbAtr and rgbAtr[33] follow; the monitor reads neither.
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IoRequest
        {
            public ulong Protocol;
            public ulong PciLength;
        }

        [DllImport(Lib)] public static extern long SCardEstablishContext(ulong scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [DllImport(Lib)] public static extern long SCardReleaseContext(IntPtr context);
        [DllImport(Lib)] public static extern long SCardListReaders(IntPtr context, IntPtr groups, byte[]? readers, ref ulong length);
        [DllImport(Lib)] public static extern long SCardConnect(IntPtr context, string reader, ulong shareMode, ulong preferredProtocols, out IntPtr card, out ulong activeProtocol);
        [DllImport(Lib)] public static extern long SCardDisconnect(IntPtr card, ulong disposition);
        [DllImport(Lib)] public static extern long SCardStatus(IntPtr card, IntPtr readerName, IntPtr readerLength, out ulong state, out ulong protocol, byte[] atr, ref ulong atrLength);
        [DllImport(Lib)] public static extern long SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] send, ulong sendLength, IntPtr recvPci, byte[] receive, ref ulong receiveLength);
        [DllImport(Lib)] public static extern long SCardGetStatusChange(IntPtr context, ulong timeout, [In, Out] ReaderState[] states, ulong count);
        [DllImport(Lib)] public static extern long SCardCancel(IntPtr context);

        /// <summary>Throws a PCSCException naming the function and its error code unless it succeeded.</summary>
        public static void Check(long result, string function)
        {
            if (result != 0)
                throw new PCSCException($"{function} failed with error 0x{result:X8}");
        }
    }
}
