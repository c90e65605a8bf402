// Stand-in for the ESCPOS_NET library, which no registry here serves: only the members prnsender
// calls. Each printer writes the bytes it is given unchanged to its port, file or TCP connection.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ESCPOS_NET
{
    public class PrinterStatusEventArgs : EventArgs
    {
        public bool? IsPrinterOnline { get; set; }
        public bool? IsPaperOut { get; set; }
        public bool? IsPaperLow { get; set; }
        public bool? IsCashDrawerOpen { get; set; }
        public bool? IsCoverOpen { get; set; }
    }

    public class SerialPrinter : IDisposable
    {
        private readonly SerialPort port;

        public SerialPrinter(string portName, int baudRate)
        {
            port = new SerialPort(portName, baudRate);
            port.Open();
        }

        /// <summary>
        /// Bytes go to the port at once, before Write returns, unlike ESCPOS_NET, whose printers
        /// queue written bytes for a background task to send; FilePrinter's Write below also writes
        /// directly.
        /// </summary>
        public void Write(byte[] bytes) => port.Write(bytes, 0, bytes.Length);

        public void Dispose() => port.Dispose();
    }

    public class FilePrinter : IDisposable
    {
        private readonly FileStream file;

        public FilePrinter(string filePath, bool createIfNotExists)
        {
            file = new FileStream(filePath, createIfNotExists ? FileMode.OpenOrCreate : FileMode.Open, FileAccess.Write);
        }

        public void Write(byte[] bytes) => file.Write(bytes);

        public void Dispose() => file.Dispose();
    }

    public class ImmediateNetworkPrinterSettings
    {
        // "host:port"
        public string ConnectionString { get; set; }
    }

    public class ImmediateNetworkPrinter
    {
        private readonly ImmediateNetworkPrinterSettings settings;

        public ImmediateNetworkPrinter(ImmediateNetworkPrinterSettings settings) => this.settings = settings;

        public async Task WriteAsync(byte[] bytes)
        {
            int colon = settings.ConnectionString.LastIndexOf(':');
            using var client = new TcpClient();
            await client.ConnectAsync(settings.ConnectionString[..colon], int.Parse(settings.ConnectionString[(colon + 1)..]));
            await client.GetStream().WriteAsync(bytes);
        }
    }
}

namespace ESCPOS_NET.Utilities
{
    public static class ByteSplicer
    {
        public static byte[] Combine(params byte[][] arrays) => arrays.SelectMany(a => a).ToArray();
    }
}
