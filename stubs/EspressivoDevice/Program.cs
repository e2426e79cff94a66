// Stand-in for the organ's master unit and its telnet service: it lets the program log in, read
// the firmware from the prompt and send its commands, and prints each command it receives. It
// plays no organ: commands are echoed, and only a config save and "q" get their own answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace EspressivoDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prompt = "Espressivo_" + (args.Length > 0 ? args[0] : "5.0") + ">";
            var listener = new TcpListener(IPAddress.Loopback, 23);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:23 as " + prompt);

            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Connected");
                    try
                    {
                        Serve(client.GetStream(), prompt);
                    }
                    catch (IOException)
                    {
                    }
                    Console.WriteLine("Disconnected");
                }
            }
        }

        private static void Serve(NetworkStream stream, string prompt)
        {
            Send(stream, "login: ");
            if (ReadLine(stream) == null)
            {
                return;
            }
            Send(stream, "password: ");
            if (ReadLine(stream) == null)
            {
                return;
            }
            Send(stream, prompt);

            string command;
            while ((command = ReadLine(stream)) != null)
            {
                Console.WriteLine(command);
                if (command == "q")
                {
                    return;
                }
                if (Regex.IsMatch(command, @"^sc\d+$"))
                {
                    Send(stream, "file closed\r\n");
                }
                else
                {
                    Send(stream, command + "\r\n");
                }
                Send(stream, prompt);
            }
        }

        private static void Send(NetworkStream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads one line without its "\r" and "\n", leaving out telnet option sequences (255 and
        /// the two bytes after it); null once the connection is closed.
        /// </summary>
        private static string ReadLine(NetworkStream stream)
        {
            var line = new StringBuilder();
            int value;
            while ((value = stream.ReadByte()) != -1)
            {
                if (value == 255)
                {
                    stream.ReadByte();
                    stream.ReadByte();
                }
                else if (value == '\n')
                {
                    return line.ToString();
                }
                else if (value != '\r')
                {
                    line.Append((char)value);
                }
            }
            return null;
        }
    }
}
