// Stand-in for the game server, which is not rebuilt here: a plain RCON server on 127.0.0.1 that
// signs a client in with its password and answers "echo TEXT"; any other command is unknown.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RconStub
{
    public class RconServer
    {
        private readonly TcpListener listener;
        private readonly string password;

        public RconServer(int port, string password)
        {
            this.password = password;
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
        }

        public int Port
        {
            get
            {
                return ((IPEndPoint)this.listener.LocalEndpoint).Port;
            }
        }

        public static void Main(string[] args)
        {
            RconServer server = new RconServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("RCON stand-in listening on 127.0.0.1:" + server.Port);
            server.Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Thread accepter = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            });
            accepter.IsBackground = true;
            accepter.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                bool signedIn = false;
                try
                {
                    while (true)
                    {
                        int size = BitConverter.ToInt32(this.ReadExactly(stream, 4), 0);
                        byte[] rest = this.ReadExactly(stream, size);
                        int id = BitConverter.ToInt32(rest, 0);
                        int type = BitConverter.ToInt32(rest, 4);
                        string body = Encoding.ASCII.GetString(rest, 8, size - 10);
                        byte[] reply;
                        if (type == 3)
                        {
                            signedIn = body == this.password;
                            byte[] empty = this.Packet(id, 0, "");
                            byte[] answer = this.Packet(signedIn ? id : -1, 2, "");
                            reply = new byte[empty.Length + answer.Length];
                            empty.CopyTo(reply, 0);
                            answer.CopyTo(reply, empty.Length);
                        }
                        else if (type == 2 && signedIn)
                        {
                            string text = body.StartsWith("echo ")
                                ? body.Substring(5)
                                : "Unknown command \"" + body.Split(' ')[0] + "\"";
                            reply = this.Packet(id, 0, text + "\n");
                        }
                        else
                        {
                            return;
                        }
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("connection closed");
                }
                read += n;
            }
            return buffer;
        }

        private byte[] Packet(int id, int type, string body)
        {
            byte[] text = Encoding.ASCII.GetBytes(body);
            byte[] packet = new byte[14 + text.Length];
            BitConverter.GetBytes(packet.Length - 4).CopyTo(packet, 0);
            BitConverter.GetBytes(id).CopyTo(packet, 4);
            BitConverter.GetBytes(type).CopyTo(packet, 8);
            text.CopyTo(packet, 12);
            return packet;
        }
    }
}
