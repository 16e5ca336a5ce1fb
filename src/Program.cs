using System;
using System.Text;
using System.Threading.Tasks;
using NFCService.Models;

namespace NFCService
{
    /// <summary>
    /// Stdout carries only JSON lines, one per message; human-readable logs go to stderr so
    /// consumers can parse stdout line by line.
    /// </summary>
    internal class Program
    {
        private static NFCManager? _nfcManager;
        private static bool _running = true;
        private static readonly object _consoleLock = new object();

        static async Task Main(string[] args)
        {
            // Set console encoding for better JSON handling
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;

            WriteDebugLine("NFC Service starting...");

            try
            {
                _nfcManager = new NFCManager();
                _nfcManager.MessageReceived += OnMessageReceived;
                _nfcManager.Initialize();

                WriteDebugLine("NFC Service initialized");

                // Commands run on a separate task while Main polls _running every 100 ms; exit is
                // noticed within one poll after "exit" or "quit".
                _ = Task.Run(ProcessCommands);
                while (_running)
                {
                    await Task.Delay(100);
                }

                WriteDebugLine("NFC Service shutting down...");
            }
            catch (Exception ex)
            {
                WriteDebugLine($"Fatal error: {ex.Message}");
                OutputMessage(new NFCMessage("error", new { message = $"Fatal error: {ex.Message}" }));
            }
            finally
            {
                // Always disposes the manager, even after a fatal error, so PC/SC handles are
                // released.
                _nfcManager?.Dispose();
                WriteDebugLine("NFC Service stopped");
            }
        }

        private static void OnMessageReceived(NFCMessage message)
        {
            OutputMessage(message);
        }

        private static void OutputMessage(NFCMessage message)
        {
            // One shared lock serialises stdout and stderr writes so lines from concurrent events
            // never interleave.
            lock (_consoleLock)
            {
                // Always output JSON to stdout
                Console.WriteLine(message.ToJson());
                Console.Out.Flush();
            }
        }

        private static void WriteDebugLine(string message)
        {
            lock (_consoleLock)
            {
                // Send debug logs to stderr so they don't interfere with JSON
                Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
                Console.Error.Flush();
            }
        }

        private static async Task ProcessCommands()
        {
            WriteDebugLine("Command processing started");

            try
            {
                while (_running)
                {
                    var line = await ReadLineAsync();
                    // End of input returns null and ends the service, as "exit" does.
                    if (line == null)
                    {
                        _running = false;
                        break;
                    }
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Check for exit command first
                    if (line.Trim().ToLower() == "exit" || line.Trim().ToLower() == "quit")
                    {
                        _running = false;
                        break;
                    }

                    try
                    {
                        // Process all commands generically through NFCManager
                        _nfcManager?.ProcessCommand(line);
                    }
                    catch (Exception ex)
                    {
                        // Log error to stderr and send error message via stdout
                        WriteDebugLine($"Error processing command '{line}': {ex.Message}");
                        OutputMessage(new NFCMessage("error", new { message = $"Command error: {ex.Message}" }));
                    }
                }
            }
            catch (Exception ex)
            {
                WriteDebugLine($"Command processing error: {ex.Message}");
            }

            WriteDebugLine("Command processing stopped");
        }

        /// <summary>
        /// Console.ReadLine blocks, so it is wrapped in Task.Run; a read exception yields null,
        /// which the caller treats as the end of input.
        /// </summary>
        private static Task<string?> ReadLineAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    return Console.ReadLine();
                }
                catch
                {
                    return null;
                }
            });
        }
    }
}
