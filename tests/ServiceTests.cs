/*
 * Each test starts the built service as its own process through ServiceProcess, feeds it commands
 * on stdin and checks the JSON messages it writes on stdout, where a reply is matched by its type
 * field. The readers and tags come from the PC/SC daemon: two virtual readers are always present,
 * and VirtualTag lays a tag image on the first one for as long as its script runs. Most tests
 * first wait for the startup status, which follows the reader_connected messages, so their
 * commands reach a service that has finished initializing.
 */
namespace NFCService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Names the daemon gives the two virtual readers; the tests expect them in this order in
        /// every listing.
        /// </summary>
        private const string Reader0 = "Virtual PCD 00 00";
        private const string Reader1 = "Virtual PCD 00 01";

        private static string SampleTag => Path.Combine(VirtualTag.Stubs, "sample-tag.hex");

        [Fact]
        public void StartReportsEachReaderThenSuccess()
        {
            using var service = new ServiceProcess();

            foreach (var reader in new[] { Reader0, Reader1 })
            {
                // The plain Next takes messages strictly in order, so this loop also checks that
                // nothing comes before or between the two reader_connected messages.
                var message = service.Next();
                Assert.Equal("reader_connected", (string?)message["type"]);
                Assert.Equal(reader, (string?)message["data"]!["readerName"]);
            }
            Assert.Equal("NFC Manager initialized successfully", (string?)service.Next()["data"]);
        }

        [Fact]
        public void StartWithoutDaemonReportsTheFailureAndKeepsAnswering()
        {
            // Points the client at a socket where no daemon listens, so starting the NFC manager
            // fails; the service must still answer get_status, reporting no readers.
            using var service = new ServiceProcess(Path.Combine(Path.GetTempPath(), "no-pcscd.comm"));

            var message = service.Next();
            Assert.Equal("error", (string?)message["type"]);
            Assert.StartsWith("Failed to initialize NFC Manager: ", (string?)message["data"]!["message"]);
            Assert.Equal(0, (int)service.Ask("get_status", "status")["readersCount"]!);
        }

        [Fact]
        public void GetReadersAndGetStatusListTheVirtualReaders()
        {
            using var service = new ServiceProcess();
            service.Next("status");

            service.Send("get_readers");
            // get_readers answers with one reader_info message per reader, so two calls to Next
            // read both in order.
            Assert.Equal(Reader0, (string?)service.Next("reader_info")["data"]!["name"]);
            Assert.Equal(Reader1, (string?)service.Next("reader_info")["data"]!["name"]);

            var status = service.Ask("get_status", "status");
            Assert.Equal(2, (int)status["readersCount"]!);
            Assert.Equal(2, (int)status["activeReaders"]!);
            // No tag script runs here, so neither reader reports a card.
            Assert.Equal(0, (int)status["readersWithCards"]!);
            Assert.Equal(new[] { Reader0, Reader1 }, status["readers"]!.Select(r => (string?)r["name"]));
        }

        [Fact]
        public void CommandsAnswerTheirStatusAndUnknownOnesAnError()
        {
            using var service = new ServiceProcess();
            service.Next("status");

            // Ask skips messages of other types, so each check reads the first reply of that type
            // after its command; an unknown command gets an error whose data carries the message.
            Assert.Equal("NFC service initialized", (string?)service.Ask("initialize", "status"));
            Assert.Equal("Monitoring for cards", (string?)service.Ask("READ_CARD", "status"));
            Assert.Equal("Shutting down NFC service", (string?)service.Ask("shutdown", "status"));
            Assert.Equal("Unknown command: format_card", (string?)service.Ask("format_card", "error")["message"]);
        }

        [Fact]
        public void TagLaidOnAReaderIsDetectedWithItsRecord()
        {
            using var service = new ServiceProcess();
            service.Next("status");
            // The tag is laid on only after the startup status, so its card_detected comes from
            // the service watching for cards rather than from startup.
            using var tag = new VirtualTag(SampleTag);

            var card = service.Next("card_detected")["data"]!;
            // The expected uid is the first four bytes of the expected ATR.
            Assert.Equal("3B8F8001", (string?)card["uid"]);
            Assert.Equal("3B8F8001804F0CA0000003060300030000000068", (string?)card["atr"]);
            Assert.Equal(Reader0, (string?)card["readerName"]);
            Assert.Contains("Record 1234", (string?)card["data"]);
            // The record number found in the data text is also given on its own field.
            Assert.Equal("1234", (string?)card["firstRecordNumber"]);
            Assert.Null((string?)card["error"]);

            service.Send("get_readers");
            Assert.True((bool)service.Next("reader_info")["data"]!["hasCard"]!);
        }

        [Fact]
        public void TagTakenOffIsReportedRemoved()
        {
            using var service = new ServiceProcess();
            service.Next("status");
            // Leaving the block ends the tag script, and VirtualTag waits a second after that, so
            // the daemon sees the reader empty and the service reports the removal.
            using (new VirtualTag(SampleTag))
                service.Next("card_detected");

            Assert.Equal(Reader0, (string?)service.Next("card_removed")["data"]!["readerName"]);
            Assert.Equal(0, (int)service.Ask("get_status", "status")["readersWithCards"]!);
        }

        [Fact]
        public void TagWithoutCapabilityContainerIsReportedUnreadable()
        {
            var image = Path.GetTempFileName();
            // A short tag image; by the expected message, the service cannot read a capability
            // container from it and so gives no record number.
            File.WriteAllText(image, "04 A1 B2 9B C3 D4 E5 80 45 48 00 00");
            using var service = new ServiceProcess();
            service.Next("status");
            using var tag = new VirtualTag(image);

            var card = service.Next("card_detected")["data"]!;
            Assert.Equal("NFC Forum Type 2 Tag detected - unable to read capability container", (string?)card["data"]);
            Assert.Null((string?)card["firstRecordNumber"]);
            File.Delete(image);
        }

        [Fact]
        public void ClosedInputEndsTheService()
        {
            using var service = new ServiceProcess();
            service.Next("status");

            // Closing stdin gives the service end of input, which should stop it within the
            // timeout.
            service.Process.StandardInput.Close();

            Assert.True(service.Process.WaitForExit(20000));
            // After the timed wait succeeds, this untimed WaitForExit also waits for the
            // redirected output to be read to its end, so Stderr holds the last lines.
            service.Process.WaitForExit();
            Assert.Contains("NFC Service stopped", service.Stderr);
        }

        [Fact]
        public void ExitEndsTheService()
        {
            using var service = new ServiceProcess();
            service.Next("status");

            // The exit command should end the service just as closed input does.
            service.Send("exit");

            Assert.True(service.Process.WaitForExit(20000));
            service.Process.WaitForExit();
            Assert.Contains("NFC Service stopped", service.Stderr);
        }
    }
}
