// Stands in for the PCSC package: a monitor that watches readers for a card laid on or taken off.
using PCSC.Exceptions;
using System.Runtime.InteropServices;

namespace PCSC.Monitoring
{
    public class CardStatusEventArgs : EventArgs
    {
        public string ReaderName { get; init; } = string.Empty;
    }

    public interface ISCardMonitor : IDisposable
    {
        event Action<object, CardStatusEventArgs>? CardInserted;
        event Action<object, CardStatusEventArgs>? CardRemoved;
        event Action<object, PCSCException>? MonitorException;
        void Start(string[] readerNames);
        void Cancel();
    }

    public class MonitorFactory
    {
        public static MonitorFactory Instance { get; } = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope)
        {
            return new SCardMonitor(new SCardContext(scope));
        }
    }

    internal class SCardMonitor : ISCardMonitor
    {
        private readonly SCardContext _context;
        private Thread? _thread;
        private volatile bool _cancelled;

        public event Action<object, CardStatusEventArgs>? CardInserted;
        public event Action<object, CardStatusEventArgs>? CardRemoved;
        public event Action<object, PCSCException>? MonitorException;

        public SCardMonitor(SCardContext context)
        {
            _context = context;
        }

        public void Start(string[] readerNames)
        {
            _thread = new Thread(() => Watch(readerNames)) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// The first scan starts from "unaware", so a card already on a reader counts as laid on;
        /// after that each change of a reader's card-present state raises one event.
        /// </summary>
        private void Watch(string[] readerNames)
        {
            var states = readerNames.Select(name => new Native.ReaderState { Reader = Marshal.StringToCoTaskMemUTF8(name) }).ToArray();
            var present = new bool[states.Length];
            try
            {
                while (!_cancelled)
                {
                    var result = Native.SCardGetStatusChange(_context.Handle, Native.Infinite, states, (ulong)states.Length);
                    if (result == Native.Cancelled || _cancelled)
                        return;
                    Native.Check(result, "SCardGetStatusChange");

                    for (int i = 0; i < states.Length; i++)
                    {
                        states[i].CurrentState = states[i].EventState & ~Native.StateChanged;
                        var now = (states[i].EventState & Native.StatePresent) != 0;
                        if (now == present[i])
                            continue;
                        present[i] = now;
                        var args = new CardStatusEventArgs { ReaderName = readerNames[i] };
                        (now ? CardInserted : CardRemoved)?.Invoke(this, args);
                    }
                }
            }
            catch (PCSCException ex)
            {
                MonitorException?.Invoke(this, ex);
            }
            finally
            {
                foreach (var state in states)
                    Marshal.FreeCoTaskMem(state.Reader);
            }
        }

        /// <summary>Stops the watch and returns once its thread has ended.</summary>
        public void Cancel()
        {
            _cancelled = true;
            // A cancel only ends a wait in progress, so it is repeated until the thread has ended.
            while (_thread?.IsAlive == true)
            {
                Native.SCardCancel(_context.Handle);
                _thread.Join(100);
            }
        }

        public void Dispose()
        {
            Cancel();
            _context.Dispose();
        }
    }
}
