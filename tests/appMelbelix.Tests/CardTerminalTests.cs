/*
 * Checks card-terminal payments that the page posts as JSON strings. The program sends the data to
 * the named serial port in Windows-1250 with the chosen terminator, then posts the terminal's
 * reply back as hyphen-separated hex. TerminalLog must grow by exactly the bytes sent, which lets
 * the first test compare them one for one. The remaining tests cover a slow terminal, a failing
 * port and port listing.
 */
using System.Diagnostics;
using System.Text;

namespace appMelbelix.Tests
{
    // Needs the card terminal stand-in on /dev/ttyUSB0: the test command runs under stubs/ptg/run.
    public class CardTerminalTests
    {
        private static readonly string TerminalLog = Environment.GetEnvironmentVariable("PTG_LOG") ?? "/tmp/ptg_terminal.log";

        /// <summary>
        /// The page posts the payment as a JSON string that holds escaped JSON, so every inner
        /// quote appears escaped here; the baud rate is fixed at 9600.
        /// </summary>
        private static string Payment(string port, string data, string terminator) =>
            "\"{\\\"port\\\":\\\"" + port + "\\\",\\\"baud\\\":9600,\\\"data\\\":\\\"" + data + "\\\",\\\"terminator\\\":\\\"" + terminator + "\\\"}\"";

        [Fact]
        public void Payment_goes_to_the_terminal_in_Windows_1250_with_its_terminator_and_the_reply_comes_back_in_hex()
        {
            using var kiosk = Kiosk.StartPortal();
            const string data = "Fizetés ő 1500 Ft";
            byte[] sent = Encoding.GetEncoding(1250).GetBytes(data);
            // The expected reply is the sent bytes in hex followed by 0D, that is an echo closed
            // by a carriage return; the same hex must also reach the page through the notify
            // script.
            string replyHex = BitConverter.ToString(sent) + "-0D";

            foreach (var (terminator, bytes) in new[] { ("CR", "\r"), ("LF", "\n"), ("CRLF", "\r\n") })
            {
                // Only the bytes appended after this offset belong to the current round, so each
                // terminator is checked against its own write.
                long before = File.Exists(TerminalLog) ? new FileInfo(TerminalLog).Length : 0;
                Assert.Equal(replyHex, kiosk.Ask(Payment("/dev/ttyUSB0", data, terminator)));
                kiosk.WaitForOutput("script window.external.notify('PTGVALASZ|" + replyHex + "')");

                byte[] received = File.ReadAllBytes(TerminalLog).Skip((int)before).ToArray();
                Assert.Equal(sent.Concat(Encoding.ASCII.GetBytes(bytes)).ToArray(), received);
            }
        }

        [Fact]
        public void A_slow_terminal_leaves_the_window_answering()
        {
            using var kiosk = Kiosk.StartPortal();
            string port = Path.Combine(kiosk.DataHome, "lassu");
            // a terminal that answers after 2 s with the 5 bytes it received
            using var terminal = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + port + ",rawer \"SYSTEM:sleep 2; head -c 5\"") { UseShellExecute = false });
            Kiosk.Until(() => File.Exists(port), "the slow terminal");

            // socat provides a pseudo-terminal at port that answers only after 2 s, and
            // get_com_ports is answered in the meantime, so the window keeps serving messages
            // while the payment waits; the echo of "1500" plus CR comes back as 31-35-30-30-0D.
            kiosk.Post(Payment(port, "1500", "CR"));
            Assert.Contains("\"/dev/ttyUSB0\"", kiosk.Ask("\"get_com_ports\""));
            kiosk.WaitForOutput("post 31-35-30-30-0D");
        }

        [Fact]
        public void A_port_that_fails_gives_the_error_in_hex()
        {
            using var kiosk = Kiosk.StartPortal();
            string reply = kiosk.Ask(Payment("/dev/ttyUSB9", "1500", "CR"));
            // The error text also arrives as hex, so it is turned back into bytes and read as
            // UTF-8 before its prefix is checked.
            byte[] text = reply.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();
            Assert.StartsWith("Hiba: ", Encoding.UTF8.GetString(text));
        }

        [Fact]
        public void Get_com_ports_lists_the_terminals_port()
        {
            using var kiosk = Kiosk.StartPortal();
            Assert.Contains("\"/dev/ttyUSB0\"", kiosk.Ask("\"get_com_ports\""));
        }
    }
}
