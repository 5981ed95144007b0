// Stand-in for the licensing SQL Server, not the real one: it speaks just enough TDS on
// 127.0.0.1:1433 for SerialKey.Renew and answers every query with an empty result,
// so every serial key is refused.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LicensingServer
{
    public class Program
    {
        // PRELOGIN answer: VERSION (6 bytes at 11) and ENCRYPTION (1 byte at 17: 2, not supported).
        static readonly byte[] PreLogin = { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 };
        // LOGINACK (interface 1, TDS 7.4, no program name, version 11), ENVCHANGE 7 (the SQL collation).
        static readonly byte[] Login = { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 11, 0, 0, 0, 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 };
        // COLMETADATA: one INTN(4) column without a name, and no rows.
        static readonly byte[] Empty = { 0x81, 1, 0, 0, 0, 0, 0, 0, 0, 0x26, 4, 0 };

        public static void Main(string[] args)
        {
            Listen();
            System.Console.WriteLine("Licensing server stand-in on 127.0.0.1:1433");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Listen()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Stream stream = listener.AcceptTcpClient().GetStream();
                    new Thread(() => Serve(stream)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(Stream stream)
        {
            try
            {
                while (true)
                {
                    int type = Read(stream);
                    Send(stream, type == 0x12 ? PreLogin : type == 0x10 ? Login : Empty, type != 0x12);
                }
            }
            catch (IOException) { } // the client has gone
        }

        // Reads the packets of one message, up to the one whose status ends it, and returns its type.
        static int Read(Stream stream)
        {
            byte[] header = new byte[8];
            do
            {
                Fill(stream, header);
                Fill(stream, new byte[(header[2] << 8 | header[3]) - 8]);
            } while ((header[1] & 1) == 0);
            return header[0];
        }

        static void Fill(Stream stream, byte[] buffer)
        {
            for (int n = 0, r; n < buffer.Length; n += r)
            {
                if ((r = stream.Read(buffer, n, buffer.Length - n)) == 0) throw new IOException();
            }
        }

        // Sends one packet of type 4 (a reply), ended with a DONE token where done is set.
        static void Send(Stream stream, byte[] tokens, bool done)
        {
            int length = 8 + tokens.Length + (done ? 13 : 0);
            byte[] packet = new byte[length];
            packet[0] = 4;
            packet[1] = 1;
            packet[2] = (byte)(length >> 8);
            packet[3] = (byte)length;
            packet[6] = 1;
            tokens.CopyTo(packet, 8);
            if (done) packet[8 + tokens.Length] = 0xFD;
            stream.Write(packet, 0, length);
        }
    }
}
