/*
 * Sends a raw data file to a printer chosen by a JSON configuration file, both passed on the
 * command line. Main blocks on Printer, which checks both paths, reads the configuration and the
 * data bytes, then picks a transport from the "type" key: serial port, network host and port, or a
 * file path. The data file is deleted after the switch unless a third argument is "-nodelete". Any
 * exception in these steps is caught and printed as a single error line.
 */
using ESCPOS_NET;
using ESCPOS_NET.Utilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace prnsender
{
    class Program
    {
        /// <summary>
        /// Casts to PrinterStatusEventArgs, so any other EventArgs type throws
        /// InvalidCastException.
        /// </summary>
        static void StatusChanged(object sender, EventArgs ps)
        {
            var e = (PrinterStatusEventArgs)ps;
            Console.WriteLine(String.Format("Status: {0}", e.IsPrinterOnline));
            Console.WriteLine(String.Format("Has Paper? {0}", e.IsPaperOut));
            Console.WriteLine(String.Format("Paper Running Low? {0}", e.IsPaperLow));
            Console.WriteLine(String.Format("Cash Drawer Open? {0}", e.IsCashDrawerOpen));
            Console.WriteLine(String.Format("Cover Open? {0}", e.IsCoverOpen));
        }

        static void Main(string[] args)
        {
            // Printer catches its own exceptions, so Wait only blocks, and the process still exits
            // with code 0 after an error.
            Program.Printer(args).Wait();
        }

        static public async System.Threading.Tasks.Task Printer(string[] args)
        {
            try
            {
                // Expects args[0] as the configuration path and args[1] as the data path.
                if (args.Length < 2)
                {
                    throw new Exception("Argumentos incompletos");
                }

                string path = args[0];
                string path_dat = args[1];

                if (!File.Exists(path))
                {
                    throw new Exception("No existe el archivo de configuración para la impresora.");
                }

                if (!File.Exists(path_dat))
                {
                    throw new Exception("No se encontro el archivo con los datos a imprimir.");
                }

                string json = System.IO.File.ReadAllText(path);
                byte[] file_data = System.IO.File.ReadAllBytes(path_dat);

                // Only "type" is checked, yet "address" and "port" are read for every type, so a
                // configuration missing either key throws KeyNotFoundException before any
                // printing.
                IDictionary<string, object> configurations = (IDictionary<string, object>)Devkron.Serialize.JSON.From(json);

                if (!configurations.ContainsKey("type"))
                {
                    throw new Exception("falta configurar el type de la impresión. ");
                }

                string address = configurations["address"].ToString();
                string port = configurations["port"].ToString();


                // Combines just the one array, so the payload is the file's bytes.
                var data = ByteSplicer.Combine(file_data);
                switch (configurations["type"].ToString())
                {
                    case "bluetooth":
                    case "usb":
                        Console.WriteLine("Iniciando bluetooth/usb para imprimir...");
                        // Address is used as the serial port name, at a fixed 115200 baud.
                        var serialPrinter = new SerialPrinter(portName: address ?? "", baudRate: 115200);
                        serialPrinter.Write(data);
                        serialPrinter.Dispose();
                        Console.WriteLine("!! OPERACION EXITOSA DESDE BLUETOOTH/USB !!\n\n" + address);
                        break;
                    case "ethernet":
                        Console.WriteLine("Iniciando ethernet para imprimir..." + address + ":" + port);
                        // Address "printer" with port "9100" gives the connection string
                        // "printer:9100".
                        var printer = new ImmediateNetworkPrinter(new ImmediateNetworkPrinterSettings() { ConnectionString = address + ":" + port });
                        await printer.WriteAsync(data);
                        Console.WriteLine("!! OPERACION EXITOSA DESDE ethernet !!\n\n" + address);
                        break;
                    case "samba":
                        // Breaks normally, so the data file is still deleted below.
                        Console.WriteLine("Operación samba no implementada.");
                        break;
                    case "stream_linux":

                        Console.WriteLine("Iniciando stream_linux para imprimir...");
                        // Address is used as a file path that the bytes are written to.
                        var filePrinter = new FilePrinter(filePath: address ?? "", false);
                        filePrinter.Write(data);
                        filePrinter.Dispose();
                        Console.WriteLine("!! OPERACION EXITOSA DESDE stream_linux !!\n\n" + address);
                        break;
                    default:
                        throw new Exception("Operación inválida.\n\n" + configurations["type"].ToString());
                }

                // Deletion is reached only if no earlier exception occurred, so a failed send
                // keeps the data file; any third argument other than "-nodelete" still deletes it.
                if(args.Length > 2)
                {
                    if (args[2] != "-nodelete")
                    {
                        System.IO.File.Delete(path_dat);
                    }
                }
                else
                {
                    System.IO.File.Delete(path_dat);
                }
                
                Console.WriteLine("Ejecutado correctamente.");

            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }
    }
}
