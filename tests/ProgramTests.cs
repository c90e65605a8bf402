/*
 * Runs the program's entry point in-process against a config file and a fixed receipt file in a
 * fresh temporary directory, then checks what it printed, which bytes reached the target, and
 * whether the receipt file was deleted. Config files are written as JSON with type, address and
 * port. A samba config prints a not-implemented message. stream_linux writes to an existing file,
 * usb writes through a socat pseudo-terminal pair, and ethernet sends over a loopback TCP
 * listener. Bad arguments or configs must print an error and leave the data file in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace prnsender.Tests
{
    // Each test runs the program through its Main, as the command line does.
    public class ProgramTests
    {
        /// <summary>
        /// Empty address and port still pass validation, since samba sends nothing.
        /// </summary>
        const string Samba = """{"type":"samba","address":"","port":""}""";
        /// <summary>
        /// The data file's contents; each receiver must hand back exactly this sequence.
        /// </summary>
        static readonly byte[] Receipt = { 0x1B, 0x40, 0x0A, 0x00, 0xFF, 0x1D, 0x56, 0x00 };
        /// <summary>
        /// Bounds every wait on a receiving task, so a transport that never delivers fails the test
        /// instead of hanging it.
        /// </summary>
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own directory and files.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly string config, data;

        public ProgramTests()
        {
            config = Path.Combine(dir, "printer.json");
            data = Path.Combine(dir, "receipt.prn");
            File.WriteAllBytes(data, Receipt);
        }

        /// <summary>
        /// Output is redirected before the entry point is invoked, so everything Main writes is
        /// captured; args goes inside an object array because Main takes one string[] parameter.
        /// </summary>
        static async Task<string> Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            await Task.Run(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            return output.ToString();
        }

        Task<string> Print(string json, params string[] extra)
        {
            File.WriteAllText(config, json);
            // Arguments are config path, data path, then any extras such as a flag.
            return Run(new[] { config, data }.Concat(extra).ToArray());
        }

        /// <summary>
        /// Success needs identical bytes, the transport's own message, the shared completion
        /// message and the data file gone.
        /// </summary>
        void AssertPrinted(string output, string success, byte[] received)
        {
            Assert.Equal(Receipt, received);
            Assert.Contains(success, output);
            Assert.Contains("Ejecutado correctamente.", output);
            Assert.False(File.Exists(data));
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("-nodelete", false)]
        [InlineData("-keep", true)]
        public async Task SambaPrintsNothingAndDeletesUnlessNodelete(string third, bool deleted)
        {
            // Only "-nodelete" keeps the file; an unknown flag like "-keep" still deletes it.
            var output = await Print(Samba, third == null ? new string[0] : new[] { third });
            Assert.Contains("Operación samba no implementada.", output);
            Assert.Contains("Ejecutado correctamente.", output);
            Assert.Equal(deleted, !File.Exists(data));
        }

        [Theory]
        [InlineData(Samba, "receipt.prn", 1)]
        [InlineData(null, "receipt.prn", 2)]
        [InlineData(Samba, "missing.prn", 2)]
        [InlineData("""{"address":"x","port":"1"}""", "receipt.prn", 2)]
        [InlineData("""{"type":"samba","port":""}""", "receipt.prn", 2)]
        [InlineData("""{"type":"samba","address":""}""", "receipt.prn", 2)]
        [InlineData("""{"type":"fax","address":"","port":""}""", "receipt.prn", 2)]
        public async Task BadInputPrintsAnErrorAndKeepsTheData(string json, string dataName, int argCount)
        {
            if (json != null) File.WriteAllText(config, json);
            // With argCount 1 only the config path is passed; in the null-json row the config file
            // was never written in this instance.
            var output = await Run(new[] { config, Path.Combine(dir, dataName) }.Take(argCount).ToArray());
            Assert.StartsWith("Error: ", output);
            Assert.True(File.Exists(data));
        }

        [Fact]
        public async Task StreamLinuxWritesTheDataToAnExistingFile()
        {
            var device = Path.Combine(dir, "lp0");
            // The target file must already exist; the next test shows a missing folder fails.
            File.WriteAllBytes(device, new byte[0]);
            var output = await Print($$"""{"type":"stream_linux","address":"{{device}}","port":""}""");
            AssertPrinted(output, "!! OPERACION EXITOSA DESDE stream_linux !!", File.ReadAllBytes(device));
        }

        [Fact]
        public async Task StreamLinuxToAMissingFolderKeepsTheData()
        {
            var output = await Print($$"""{"type":"stream_linux","address":"{{dir}}/none/lp0","port":""}""");
            // The newline shows the error comes after some earlier output.
            Assert.Contains("\nError: ", output);
            Assert.True(File.Exists(data));
        }

        [Fact]
        public async Task UsbWritesTheDataToTheSerialPort()
        {
            string port = Path.Combine(dir, "A"), peer = Path.Combine(dir, "B");
            // socat links two pseudo-terminals, so bytes written to port can be read from peer.
            using var socat = Process.Start("socat", $"-u pty,raw,echo=0,link={port} pty,raw,echo=0,link={peer}");
            try
            {
                // Polls up to 100 times at 50 ms, about 5 seconds, for socat to create both links.
                for (int i = 0; i < 100 && !(File.Exists(port) && File.Exists(peer)); i++) await Task.Delay(50);
                using var input = new FileStream(peer, FileMode.Open, FileAccess.Read);
                // Reading starts before printing so no bytes are missed.
                var received = Task.Run(() => { var bytes = new byte[Receipt.Length]; input.ReadExactly(bytes); return bytes; });
                var output = await Print($$"""{"type":"usb","address":"{{port}}","port":""}""");
                AssertPrinted(output, "!! OPERACION EXITOSA DESDE BLUETOOTH/USB !!", await received.WaitAsync(Patience));
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public async Task EthernetSendsTheDataOverTcp()
        {
            // Port 0 lets the system choose a free port, read back when the config is written.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var bytes = new MemoryStream();
                // Copying ends only when the program closes the connection.
                await client.GetStream().CopyToAsync(bytes);
                return bytes.ToArray();
            });
            var output = await Print($$"""{"type":"ethernet","address":"127.0.0.1","port":{{((IPEndPoint)listener.LocalEndpoint).Port}}}""");
            AssertPrinted(output, "!! OPERACION EXITOSA DESDE ethernet !!", await received.WaitAsync(Patience));
            listener.Stop();
        }
    }
}
