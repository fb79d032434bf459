using System.IO;
using System.Net.Sockets;
using System.Text;

namespace QuaneTix.Tests
{
    /// <summary>Sends one raw request to the server on 127.0.0.1 and reads the whole reply.</summary>
    static class Http
    {
        public static string Send(int port, string head)
        {
            using (var c = new TcpClient("127.0.0.1", port))
            {
                var s = c.GetStream();
                var b = Encoding.UTF8.GetBytes(head + "\r\n\r\n");
                s.Write(b, 0, b.Length);
                return new StreamReader(s, Encoding.UTF8).ReadToEnd();
            }
        }
    }
}
