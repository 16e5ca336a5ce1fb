/*
 * Connects to PC/SC smart-card readers, watches them for card insertions and removals, reads tag
 * memory on insertion and reports everything as NFCMessage events through MessageReceived.
 * Initialize establishes the system context, records each reader in a shared dictionary and starts
 * the monitor. Monitor callbacks then update HasCard and, for insertions, read the card on a
 * thread-pool task. ProcessCommand answers text commands by reporting state from the same
 * dictionary, which _lock guards because monitor threads, read tasks and the command caller all
 * touch it. Dispose stops the monitor before releasing the context.
 */
using PCSC;
using PCSC.Monitoring;
using PCSC.Exceptions;
using NFCService.Models;
using System.Text;
using System.Linq;

namespace NFCService
{
    public class NFCManager : IDisposable
    {
        public class ReaderInfo
        {
            public string Name { get; set; } = string.Empty;
            public bool IsConnected { get; set; }
            public bool HasCard { get; set; }
        }

        /// <summary>
        /// Null until Initialize establishes it; ReadCard dereferences it directly, so card reads
        /// rely on Initialize having got past this step.
        /// </summary>
        private ISCardContext? _context;
        private ISCardMonitor? _monitor;
        private bool _disposed = false;
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by the reader name PC/SC reports, and entries are added only in Initialize, so
        /// events for any other name leave it unchanged.
        /// </summary>
        private Dictionary<string, ReaderInfo> _readers;

        /// <summary>
        /// Raised synchronously on whichever thread calls SendMessage, so handlers can be called
        /// concurrently from the monitor, read tasks and the command caller.
        /// </summary>
        public event Action<NFCMessage>? MessageReceived;

        public NFCManager()
        {
            _readers = new Dictionary<string, ReaderInfo>();
        }

        /// <summary>
        /// Reports through SendMessage, so the owner attaches its handlers before calling it.
        /// </summary>
        public void Initialize()
        {
            try
            {
                _context = ContextFactory.Instance.Establish(SCardScope.System);

                var readerNames = _context.GetReaders();
                // With no readers the method returns before creating a monitor, so _monitor stays
                // null and no card events arrive. Dispose copes with this through its
                // null-conditional calls.
                if (readerNames.Length == 0)
                {
                    SendMessage("error", new { message = "No NFC readers found" });
                    return;
                }

                // Entries exist before the monitor starts, so the first insertion or removal event
                // finds its reader.
                lock (_lock)
                {
                    foreach (var readerName in readerNames)
                    {
                        _readers[readerName] = new ReaderInfo
                        {
                            Name = readerName,
                            IsConnected = true,
                            HasCard = false
                        };
                    }
                }

                _monitor = MonitorFactory.Instance.Create(SCardScope.System);
                // Handlers are attached before Start, so events raised right after monitoring
                // begins are not missed.
                _monitor.CardInserted += OnCardInserted;
                _monitor.CardRemoved += OnCardRemoved;
                _monitor.MonitorException += OnMonitorException;

                foreach (var readerName in readerNames)
                {
                    SendMessage("reader_connected", new { readerName });
                }

                // The success status goes out only after Start returns. Any exception from
                // establishing, listing or starting becomes a single error message rather than
                // being thrown.
                _monitor.Start(readerNames);
                SendMessage("status", "NFC Manager initialized successfully");
            }
            catch (Exception ex)
            {
                SendMessage("error", new { message = $"Failed to initialize NFC Manager: {ex.Message}" });
            }
        }

        public void ProcessCommand(string command, object? parameters = null)
        {
            try
            {
                // Matching is case-insensitive, so "GET_STATUS" and "get_status" are the same. A
                // null command throws inside the try and is reported as an error with an empty
                // name.
                switch (command.ToLowerInvariant())
                {
                    case "initialize":
                        SendMessage("status", "NFC service initialized");
                        break;
                        
                    case "get_readers":
                        GetReaders();
                        break;
                        
                    case "get_status":
                        GetStatus();
                        break;
                        
                    case "read_card":
                        // Card reading is handled automatically by the monitor
                        SendMessage("status", "Monitoring for cards");
                        break;

                    // Only reports status; it does not dispose the manager or stop the monitor.
                    case "shutdown":
                        SendMessage("status", "Shutting down NFC service");
                        break;
                        
                    default:
                        SendMessage("error", new { message = $"Unknown command: {command}" });
                        break;
                }
            }
            catch (Exception ex)
            {
                SendMessage("error", new { message = $"Error processing command '{command}': {ex.Message}" });
            }
        }

        private void OnMonitorException(object sender, PCSCException ex)
        {
            SendMessage("error", new { message = $"Monitor exception: {ex.Message}" });
        }

        /// <summary>
        /// The returned task is discarded, so ReadCard catches its own exceptions and turns them
        /// into error messages. Two quick insertions can run two reads at once.
        /// </summary>
        private void OnCardInserted(object sender, CardStatusEventArgs e)
        {
            // Execute card reading on a background task to avoid blocking the monitor
            _ = Task.Run(() => ReadCard(e.ReaderName));
        }

        private void OnCardRemoved(object sender, CardStatusEventArgs e)
        {
            // An unknown reader name leaves the state unchanged but still produces a card_removed
            // message.
            lock (_lock)
            {
                if (_readers.ContainsKey(e.ReaderName))
                {
                    _readers[e.ReaderName].HasCard = false;
                }
            }

            SendMessage("card_removed", new { readerName = e.ReaderName });
        }

        private void ReadCard(string readerName)
        {
            try
            {
                // A new shared connection is opened for each insertion, and the using declaration
                // closes it when the method exits, including on exceptions.
                using var reader = _context!.ConnectReader(
                    readerName,
                    SCardShareMode.Shared,
                    SCardProtocol.Any);

                // Get card status
                var status = reader.GetStatus();
                // UID and ATR both come from the same ATR bytes: the UID is the hex of at most the
                // first four bytes, while ATR is the full byte string in hex without separators.
                var cardData = new CardData
                {
                    UID = GenerateUIDFromATR(status.GetAtr()),
                    Type = "NFC Forum Type 2",
                    Standard = "ISO14443A",
                    ATR = BitConverter.ToString(status.GetAtr()).Replace("-", ""),
                    ReaderName = readerName
                };

                // HasCard is set before any memory is read, so it stays true even if the read
                // below fails.
                lock (_lock)
                {
                    if (_readers.ContainsKey(readerName))
                    {
                        _readers[readerName].HasCard = true;
                    }
                }

                // For NFC Forum Type 2 tags, we need to read from specific pages
                // Capability Container is at page 3, NDEF data starts at page 4
                try
                {
                    // Read page 3 to check for Capability Container
                    byte[] readCommand = { 0xFF, 0xB0, 0x00, 0x03, 0x04 };
                    byte[] response = new byte[256];
                    var responseLength = reader.Transmit(readCommand, response);
                    
                    if (responseLength >= 6) // At least 4 bytes data + 2 bytes status
                    {
                        // Found potential NFC tag, try to read NDEF data
                        // NDEF data typically starts at page 4
                        var ndefData = new List<byte>();
                        // The offset byte in each command is a page number, not a byte address,
                        // which is why it advances by one per 4-byte read.
                        var offset = 4; // Start from NDEF area
                        // 240 bytes at 4 per read is 60 reads, offsets 4 through 63.
                        var bytesRemaining = 240; // Total bytes to read (60 pages of 4 bytes)
                        
                        // The loop ends after 60 reads or at the first reply shorter than the
                        // requested data plus two status bytes. For example, if pages 4 to 15
                        // answer and page 16 does not, ndefData holds 48 bytes.
                        while (bytesRemaining > 0)
                        {
                            var bytesToRead = Math.Min(bytesRemaining, 4); // Read one 4-byte page at a time
                            byte[] pageCommand = { 0xFF, 0xB0, 0x00, (byte)offset, (byte)bytesToRead };
                            byte[] pageResponse = new byte[256];
                            
                            var pageResponseLength = reader.Transmit(pageCommand, pageResponse);
                            
                            if (pageResponseLength < bytesToRead + 2) // Need at least data + 2 status bytes
                            {
                                break; // End of readable area
                            }
                            
                            // Add data bytes (excluding the 2 status bytes at the end)
                            for (int i = 0; i < bytesToRead; i++)
                            {
                                ndefData.Add(pageResponse[i]);
                            }
                            
                            bytesRemaining -= bytesToRead;
                            offset++;
                        }
                        
                        // Convert to string
                        string ndefContent = System.Text.Encoding.UTF8.GetString(ndefData.ToArray());
                        // All raw page bytes are decoded as UTF-8, so non-text bytes end up in
                        // Data as control or replacement characters.
                        cardData.Data = ndefContent;
                        
                        // Extract the first record number from content
                        var lines = System.Text.RegularExpressions.Regex.Split(ndefContent, @"https?://[^\s]+|[^\x20-\x7E]+[^\x20-\x7E]+");
                        // Split removes URLs and each run of two or more characters outside
                        // printable ASCII. For example, "\0\0Ref 42 x" splits into "" and "Ref 42
                        // x"; the blank piece is skipped and "42" is taken below.
                        var firstLine = lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
                        if (firstLine != null)
                        {
                            // Match the first sequence of digits in the first line
                            var numberMatch = new System.Text.RegularExpressions.Regex(@"\d+").Match(firstLine);
                            // Only the first non-blank piece is searched, so if it has no digits
                            // FirstRecordNumber stays null even when later pieces contain numbers.
                            if (numberMatch.Success)
                            {
                                cardData.FirstRecordNumber = numberMatch.Value;
                            }
                        }
                    }
                    else
                    {
                        // Not an NFC Forum Type 2 tag or no NDEF data
                        cardData.Data = "NFC Forum Type 2 Tag detected - unable to read capability container";
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading pages still sends card_detected with Error set. A
                    // failure to connect or get status falls to the outer catch and sends only an
                    // error message.
                    cardData.Error = $"Failed to read card data: {ex.Message}";
                    cardData.Data = "NFC Forum Type 2 Tag detected - read error occurred";
                }

                SendMessage("card_detected", cardData);
            }
            catch (Exception ex)
            {
                SendMessage("error", new { message = $"Failed to read card: {ex.Message}" });
            }
        }

        /// <summary>
        /// For example, ATR bytes 0A 1B 2C 3D 4E give "0A1B2C3D", and a two-byte ATR 0A 1B gives
        /// "0A1B"; null or empty input gives "UNKNOWN".
        /// </summary>
        private string GenerateUIDFromATR(byte[] atr)
        {
            if (atr == null || atr.Length == 0)
                return "UNKNOWN";

            // Simple UID generation from ATR
            var sb = new StringBuilder();
            var uidLength = Math.Min(4, atr.Length);
            for (int i = 0; i < uidLength; i++)
            {
                sb.Append(atr[i].ToString("X2"));
            }
            return sb.ToString();
        }

        private string DetermineCardType(byte[] atr)
        {
            if (atr == null || atr.Length == 0)
                return "Unknown";

            // Common ATR patterns for different card types
            var atrHex = BitConverter.ToString(atr).Replace("-", "");

            if (atrHex.Contains("3B8F")) return "MIFARE Classic";
            if (atrHex.Contains("3B8C")) return "MIFARE Ultralight";
            if (atrHex.Contains("3B8A")) return "ISO14443 Type A";

            return "Generic ISO14443";
        }

        /// <summary>
        /// Sends one reader_info message per known reader and nothing when none were found.
        /// Handlers run while _lock is held, so monitor callbacks wait until they return.
        /// </summary>
        public void GetReaders()
        {
            lock (_lock)
            {
                foreach (var reader in _readers.Values)
                {
                    SendMessage("reader_info", new
                    {
                        name = reader.Name,
                        connected = reader.IsConnected,
                        hasCard = reader.HasCard
                    });
                }
            }
        }

        /// <summary>
        /// Builds one status message inside a single lock, so the counts and the reader array
        /// describe the same moment. ToArray copies each entry's values into new objects.
        /// </summary>
        public void GetStatus()
        {
            lock (_lock)
            {
                SendMessage("status", new
                {
                    readersCount = _readers.Count,
                    activeReaders = _readers.Values.Count(r => r.IsConnected),
                    readersWithCards = _readers.Values.Count(r => r.HasCard),
                    readers = _readers.Values.Select(r => new
                    {
                        name = r.Name,
                        connected = r.IsConnected,
                        hasCard = r.HasCard
                    }).ToArray()
                });
            }
        }

        /// <summary>
        /// The timestamp is taken when the message is built, and with no subscriber the message is
        /// dropped.
        /// </summary>
        private void SendMessage(string type, object data)
        {
            var message = new NFCMessage(type, data);
            MessageReceived?.Invoke(message);
        }

        public void Dispose()
        {
            // _disposed is set in finally, so a second call returns at once even if the first one
            // threw.
            if (_disposed) return;

            try
            {
                // The monitor is stopped and released first, then the context that ReadCard
                // connects through.
                _monitor?.Cancel();
                _monitor?.Dispose();
                _context?.Dispose();
            }
            catch (Exception ex)
            {
                // Errors here are reported through MessageReceived, so handlers may still be
                // called during disposal.
                SendMessage("error", new { message = $"Error during disposal: {ex.Message}" });
            }
            finally
            {
                _disposed = true;
            }
        }
    }
}
