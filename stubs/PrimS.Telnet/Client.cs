// Stand-in for PrimS.Telnet.Client of the NuGet package "Telnet", which the registry here does
// not serve: a plain TCP telnet client with only the members the program calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrimS.Telnet
{
    public class Client : IDisposable
    {
        private const byte InterpretAsCommand = 255;

        private readonly TcpClient _tcpClient;
        private readonly NetworkStream _stream;
        private readonly CancellationToken _token;
        private int _optionBytesLeft;

        /// <summary>
        /// Opens the TCP connection; throws when it can't be made.
        /// </summary>
        public Client(string hostname, int port, CancellationToken token)
        {
            _token = token;
            _tcpClient = new TcpClient(hostname, port);
            _stream = _tcpClient.GetStream();
        }

        public bool IsConnected
        {
            get { return _tcpClient.Connected; }
        }

        public void Write(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        public void WriteLine(string command, string linefeed)
        {
            Write(Encoding.ASCII.GetBytes(command + linefeed));
        }

        /// <summary>
        /// Waits about 100 ms, then returns the text that has arrived, or "" when nothing has.
        /// Telnet option sequences (255 and the two bytes after it) are left out. Throws once the
        /// far end has closed the link, which from then on no longer counts as connected.
        /// </summary>
        public async Task<string> ReadAsync()
        {
            try
            {
                await Task.Delay(100, _token);
            }
            catch (OperationCanceledException)
            {
                return "";
            }

            if (_tcpClient.Client.Poll(0, SelectMode.SelectRead) && _tcpClient.Available == 0)
            {
                _tcpClient.Close();
                throw new IOException("The far end has closed the connection.");
            }

            var text = new StringBuilder();
            byte[] buffer = new byte[1024];
            while (_stream.DataAvailable)
            {
                int count = _stream.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < count; i++)
                {
                    if (_optionBytesLeft > 0)
                    {
                        _optionBytesLeft--;
                    }
                    else if (buffer[i] == InterpretAsCommand)
                    {
                        _optionBytesLeft = 2;
                    }
                    else
                    {
                        text.Append((char)buffer[i]);
                    }
                }
            }
            return text.ToString();
        }

        public void Dispose()
        {
            _tcpClient.Dispose();
        }
    }
}
