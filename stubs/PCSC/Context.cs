// Stands in for the PCSC package: a PC/SC context and a reader connected through it.
using System.Text;

namespace PCSC
{
    public enum SCardScope : ulong { System = 2 }

    public enum SCardShareMode : ulong { Shared = 2 }

    [Flags]
    public enum SCardProtocol : ulong { T0 = 1, T1 = 2, Any = T0 | T1 }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
        CardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol protocol);
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope)
        {
            return new SCardContext(scope);
        }
    }

    internal class SCardContext : ISCardContext
    {
        internal readonly IntPtr Handle;

        public SCardContext(SCardScope scope)
        {
            Native.Check(Native.SCardEstablishContext((ulong)scope, IntPtr.Zero, IntPtr.Zero, out Handle), "SCardEstablishContext");
        }

        /// <summary>The daemon's reader names; empty where it has none.</summary>
        public string[] GetReaders()
        {
            ulong length = 0;
            var result = Native.SCardListReaders(Handle, IntPtr.Zero, null, ref length);
            var buffer = new byte[length];
            if (result == 0)
                result = Native.SCardListReaders(Handle, IntPtr.Zero, buffer, ref length);
            if (result == Native.NoReadersAvailable)
                return Array.Empty<string>();
            Native.Check(result, "SCardListReaders");
            // A list of NUL-terminated names, ended by an empty one.
            return Encoding.UTF8.GetString(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        public CardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol protocol)
        {
            Native.Check(Native.SCardConnect(Handle, readerName, (ulong)mode, (ulong)protocol, out var card, out var active), "SCardConnect");
            return new CardReader(card, active);
        }

        public void Dispose()
        {
            Native.Check(Native.SCardReleaseContext(Handle), "SCardReleaseContext");
        }
    }

    public class CardReader : IDisposable
    {
        private readonly IntPtr _card;
        private Native.IoRequest _sendPci;

        internal CardReader(IntPtr card, ulong protocol)
        {
            _card = card;
            _sendPci = new Native.IoRequest { Protocol = protocol, PciLength = 16 };
        }

        public ReaderStatus GetStatus()
        {
            var atr = new byte[33];
            ulong atrLength = (ulong)atr.Length;
            // Only the ATR is fetched here, with the reader names, state and protocol from
            // SCardStatus dropped, so this stub's ReaderStatus carries nothing else, unlike the
            // library's, which also exposes reader names, state and protocol.
            Native.Check(Native.SCardStatus(_card, IntPtr.Zero, IntPtr.Zero, out _, out _, atr, ref atrLength), "SCardStatus");
            return new ReaderStatus(atr[..(int)atrLength]);
        }

        /// <summary>Sends one APDU; returns the count of bytes received, status word included.</summary>
        public int Transmit(byte[] send, byte[] receive)
        {
            ulong length = (ulong)receive.Length;
            Native.Check(Native.SCardTransmit(_card, ref _sendPci, send, (ulong)send.Length, IntPtr.Zero, receive, ref length), "SCardTransmit");
            return (int)length;
        }

        public void Dispose()
        {
            Native.SCardDisconnect(_card, 0);
        }
    }

    public class ReaderStatus
    {
        private readonly byte[] _atr;

        internal ReaderStatus(byte[] atr)
        {
            _atr = atr;
        }

        public byte[] GetAtr()
        {
            return _atr;
        }
    }
}
