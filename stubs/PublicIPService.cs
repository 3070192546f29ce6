// Stand-in for the public-IP web service that GameManager asks (https://ipv4.icanhazip.com): it listens on
// 127.0.0.1 and answers each HTTP GET with the caller's address, as plain text, taken from the connection.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class PublicIPService
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

    public PublicIPService()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (true)
        {
            using (TcpClient caller = listener.AcceptTcpClient())
            {
                NetworkStream stream = caller.GetStream();
                var request = new StreamReader(stream);
                while (!string.IsNullOrEmpty(request.ReadLine())) { }
                // The reply is the caller's loopback address, never a public one.
                string address = ((IPEndPoint)caller.Client.RemoteEndPoint).Address + "\n";
                byte[] reply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {address.Length}\r\nConnection: close\r\n\r\n{address}");
                stream.Write(reply, 0, reply.Length);
            }
        }
    }
}
