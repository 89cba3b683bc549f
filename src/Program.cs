/*
 * Uploads a file to a serial-attached device. Main first probes every serial port for one that
 * answers a handshake with byte 107, and keeps that port in a shared static field. It then reads
 * the whole file and picks a route: a 32768-byte file with "EDOS" at offset 128 is sent as an OS
 * image, and anything else is sent as a game. Each upload sends a two-character command, then
 * data, and waits for byte 107 after each step. Any failure ends up as a printed message.
 */
using System.IO.Ports;
using System;
using System.IO;

namespace sms_loader
{
    class Program
    {
        /// <summary>
        /// Set and opened by connect; the send methods assume it is already open.
        /// </summary>
        private static SerialPort port;
        static void Main(string[] args)
        {

            if(args.Length < 1)
                return;

            try
            {
                Console.WriteLine("connect...");
                // The port is found before the file is read, so a missing device is reported even
                // for a bad path.
                connect();
                FileStream fs = File.OpenRead(args[0]);
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();


                //Check for EDOS
                if (data[128] == 'E' && data[129] == 'D' && data[130] == 'O' && data[131] == 'S' && data.Length == 1024 * 32)
                {
                    sendOS(data);
                }
                else
                {
                    sendGame(data);
                }
                Console.WriteLine("success!!!");

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static void sendOS(byte[] data){
            Console.WriteLine("upload os");
            port.ReadTimeout = 8000;
            port.WriteTimeout = 8000;
            port.Write("+o");
            Console.WriteLine("erase...");
            // Byte 107 is the acknowledgement this code expects after each command and block.
            byte b = (byte)port.ReadByte();
            if (b != 107)
                throw new Exception("bad response");
            Console.WriteLine("write...");
            // Sends exactly 32768 bytes, matching the size checked in Main, then closes the port
            // after the final reply.
            port.Write(data, 0, 32768);
            port.ReadTimeout = 8000;
            b = (byte)port.ReadByte();
            port.Close();
            if (b != 107)
                throw new Exception("bad response");
        }

        private static void sendGame(byte[] data){
            Console.WriteLine("upload game");
            byte[] blocks = new byte[1];
            //Skip 512 byte SMS header if it is there            
            if (data.Length % 1024 == 512)
            {
                byte[] newData = new byte[data.Length - 512];
                Array.Copy(data, 512, newData, 0, newData.Length);
                data = newData;
            }

            //File size for SMS games must be a multiple of 64K
            if (data.Length % (32768 * 2) != 0)
            {
                //Create a new larger array.
                byte[] newData = new byte[(data.Length / (32768 * 2)) * (32768 * 2) + (32768 * 2)];
                Array.Copy(data, 0, newData, 0, data.Length);
                data = newData;
            }

            // The 1 MB cap keeps the count of 64K blocks at 16 or less, so it fits in the single
            // count byte.
            if (data.Length > 1024 * 1024) //1 MB
                throw new Exception("file too big");

            // The longer read timeout covers the erase that comes before the first
            // acknowledgement.
            port.ReadTimeout = 30000;
            port.WriteTimeout = 8000;
            Console.WriteLine("erase...");
            port.Write("+g");
            blocks[0] = (byte)(data.Length / (32768 * 2));
            port.Write(blocks, 0, 1);
            byte b = (byte)port.ReadByte();
            if (b != 107)
                throw new Exception("bad response");
            Console.WriteLine("write...");
            port.ReadTimeout = 8000;
            // Each 32K write must be acknowledged before the next one; 327680 bytes take 10
            // writes.
            for (int i = 0; i < data.Length; i += 32768)
            {
                Console.WriteLine(i);
                port.Write(data, i, 32768);
                b = (byte)port.ReadByte();
                if (b != 107)
                    throw new Exception("bad response");
            }
        }

        private static void connect()
        {           
            port = new SerialPort();            
            bool open = false;         
            string[] portNames = SerialPort.GetPortNames();

            // Each port is opened at 921600 baud and sent the probe string. A port that throws or
            // answers wrongly is closed if it was opened.
            for (int i = 0; i < portNames.Length; i++)
            {
                try
                {
                    open = false;
                    port.PortName = portNames[i];
                    port.BaudRate = 921600;                    
                    port.Open();
                    open = true;
                    port.Write("USBm+t");
                    port.ReadTimeout = 500;
                    byte b = (byte)port.ReadByte();
                    if (b != 107) 
                        throw new Exception("no response from " + portNames[i]);                                      
                }
                catch (Exception) //Not the port we are looking for.
                {
                    if (open)
                        port.Close();                    
                }
            }
            // Only a port that answered 107 is left open here.
            if (!port.IsOpen)
                throw new Exception("sms usb port not detected");

            port.ReadTimeout = 1000;

        }
    }
}
