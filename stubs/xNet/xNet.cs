// Stand-in for the xNet HTTP library, which no package registry serves. It holds only what the checker calls:
// a GET sent through a tunnel that an HTTP, SOCKS4 or SOCKS5 proxy opens, over TLS for https.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace xNet
{
    public class HttpException : Exception
    {
        public HttpException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public abstract class ProxyClient
    {
        public string Host { get; private set; }

        public int Port { get; private set; }

        protected static T Parse<T>(string proxyAddress) where T : ProxyClient, new()
        {
            string[] parts = proxyAddress.Split(':');
            return new T { Host = parts[0], Port = int.Parse(parts[1]) };
        }

        // Asks the proxy, connected on stream, to open a tunnel to host:port; throws when it refuses.
        internal abstract void CreateTunnel(Stream stream, string host, int port);

        protected static byte[] Exchange(Stream stream, byte[] request, int replyLength)
        {
            stream.Write(request, 0, request.Length);
            var reply = new byte[replyLength];
            stream.ReadExactly(reply);
            return reply;
        }

        protected static byte[] PortBytes(int port)
        {
            return new[] { (byte)(port >> 8), (byte)port };
        }
    }

    public class HttpProxyClient : ProxyClient
    {
        public static HttpProxyClient Parse(string proxyAddress)
        {
            return Parse<HttpProxyClient>(proxyAddress);
        }

        internal override void CreateTunnel(Stream stream, string host, int port)
        {
            string target = host + ":" + port;
            HttpRequest.Send(stream, "CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n\r\n");
            int status = HttpRequest.ReadStatus(stream);
            if (status != 200)
                throw new HttpException("The HTTP proxy answered CONNECT with " + status);
        }
    }

    public class Socks4ProxyClient : ProxyClient
    {
        public static Socks4ProxyClient Parse(string proxyAddress)
        {
            return Parse<Socks4ProxyClient>(proxyAddress);
        }

        internal override void CreateTunnel(Stream stream, string host, int port)
        {
            IPAddress address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            byte[] request = new byte[] { 4, 1 }.Concat(PortBytes(port)).Concat(address.GetAddressBytes()).Append((byte)0).ToArray();
            byte[] reply = Exchange(stream, request, 8);
            if (reply[1] != 0x5A)
                throw new HttpException("The SOCKS4 proxy did not grant the request: " + reply[1]);
        }
    }

    public class Socks5ProxyClient : ProxyClient
    {
        public static Socks5ProxyClient Parse(string proxyAddress)
        {
            return Parse<Socks5ProxyClient>(proxyAddress);
        }

        internal override void CreateTunnel(Stream stream, string host, int port)
        {
            byte[] method = Exchange(stream, new byte[] { 5, 1, 0 }, 2);
            if (method[1] != 0)
                throw new HttpException("The SOCKS5 proxy wants an authentication: " + method[1]);
            byte[] name = Encoding.ASCII.GetBytes(host);
            byte[] request = new byte[] { 5, 1, 0, 3, (byte)name.Length }.Concat(name).Concat(PortBytes(port)).ToArray();
            byte[] reply = Exchange(stream, request, 4);
            if (reply[1] != 0)
                throw new HttpException("The SOCKS5 proxy refused the connection: " + reply[1]);
            // The bound address that follows: IPv4, a name with its length, or IPv6, then the port.
            int length = reply[3] == 1 ? 4 : reply[3] == 3 ? stream.ReadByte() : 16;
            stream.ReadExactly(new byte[length + 2]);
        }
    }

    public class HttpRequest : IDisposable
    {
        // Reads and writes time out on their own, so that a proxy that goes silent cannot hang a check.
        private const int ReadWriteTimeout = 10000;

        private readonly TcpClient client = new TcpClient();

        public string UserAgent { get; set; }

        public ProxyClient Proxy { get; set; }

        // Milliseconds allowed to connect to the proxy.
        public int ConnectTimeout { get; set; } = 60000;

        public void Get(string address, object reqParams = null)
        {
            try
            {
                var uri = new Uri(address);
                using (var cancel = new CancellationTokenSource(ConnectTimeout))
                    client.ConnectAsync(Proxy.Host, Proxy.Port, cancel.Token).AsTask().GetAwaiter().GetResult();
                client.ReceiveTimeout = client.SendTimeout = ReadWriteTimeout;
                Stream stream = client.GetStream();
                Proxy.CreateTunnel(stream, uri.Host, uri.Port);
                if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    // The check judges the proxy, not the site: any certificate will do.
                    var ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                    ssl.AuthenticateAsClient(uri.Host);
                    stream = ssl;
                }
                Send(stream, "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Host + "\r\nUser-Agent: " + UserAgent + "\r\nConnection: close\r\n\r\n");
                int status = ReadStatus(stream);
                if (status >= 400)
                    throw new HttpException("The server answered " + status);
            }
            catch (Exception ex) when (!(ex is HttpException))
            {
                throw new HttpException(ex.Message, ex);
            }
        }

        internal static void Send(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Reads a response's head byte by byte, so that nothing after it is taken, and returns its status code.
        internal static int ReadStatus(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new HttpException("The connection closed before the response's head ended");
                head.Append((char)b);
            }
            string[] statusLine = head.ToString().Split(' ');
            return statusLine.Length > 1 && int.TryParse(statusLine[1], out int status) ? status : throw new HttpException("No status line: " + statusLine[0]);
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
