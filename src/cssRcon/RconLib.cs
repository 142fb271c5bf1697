/*
 * A blocking RCON client over one TCP socket: Connect opens the socket and authenticates,
 * ServerCommand sends a command and keeps the reply lines in Result, and Disconnect shuts the
 * socket. Every request goes through SyncSend, which writes the packet and collects whole
 * length-prefixed packets into the shared PacketsReceived buffer. The caller then reads that
 * buffer at fixed offsets. Status and failures go out through the ServerOutput, Errors and
 * ConnectionSuccess events.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace cssRcon
{
    public delegate void StringOutput(string output);
    public delegate void BoolInfo(bool info);

    public class CSSRcon
    {
        public const int FIONREAD = 0x4004667F;
        public static string ConnectionClosed = "Connection closed by remote host";
        public static string CClosed = "Connection closed";
        public static string CCloseFail = "Closing connection failed!";
        public static string ConnectionSuccessString = "Connection Succeeded!";
        public static string ConnectionFailedString = "Connection Failed!";
        public static string UnknownResponseType = "Unknown response";
        public static string GotJunkPacket = "Had junk packet. This is normal.";
        public static string AuthFail = "Authentication failed";
        public static string AuthSuccess = "Authentication successful";
        
        /// <summary>
        /// Raw bytes of the last reply read by SyncSend, replaced on every send.
        /// </summary>
        private byte[] PacketsReceived;
        private string[] sResult;
        private bool connected;

        private Socket S;

        /// <summary>
        /// The socket is created once per instance and reused by every later call.
        /// </summary>
        public CSSRcon()
        {
            S = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <summary>
        /// Returns true only when both the TCP connect and authentication succeed. Only a
        /// SocketException from connecting is caught here; when authentication fails, any events
        /// come from inside rconAuth, and this branch adds none.
        /// </summary>
        public bool Connect(IPEndPoint Server, string password)
        {
            try
            {
                S.Connect(Server);
            }
            catch (SocketException)
            {
                OnError(CSSRcon.ConnectionFailedString);
                OnConnectionSuccess(false);
                this.connected = false;
                return false;
            }
            if (this.rconAuth(password))
            {
                this.connected = true;
                OnConnectionSuccess(true);
                return true;
            }
            else
            {
                this.connected = false;
                return false;
            }
        }

        /// <summary>
        /// Sends the password with request id 1 and judges the reply by fixed byte offsets. The
        /// reply must be longer than 22 bytes and byte 4 must match that id; then byte 22 must be 2
        /// and byte 21 must be 0. Anything else raises Errors and ConnectionSuccess(false). If
        /// SyncSend reads nothing, false is returned with no event.
        /// </summary>
        public bool rconAuth(String pw)
        {
            bool Success = false;
            if (S.Connected)
            {
                RCONPacket r = new RCONPacket();
                r.RequestId = 1;
                r.String1 = pw;
                r.ServerDataSent = RCONPacket.SERVERDATA_sent.SERVERDATA_AUTH;
                if (this.SyncSend(r))
                {
                    if (PacketsReceived.Length > 22 && PacketsReceived[4] == 1)
                    {
                        if (PacketsReceived[22] == 2 && PacketsReceived[21] == 0)
                        {
                            this.OnServerOutput(CSSRcon.AuthSuccess);
                            Success = true;
                        }
                        else
                        {
                            this.OnError(CSSRcon.AuthFail);
                            this.OnConnectionSuccess(false);
                        }
                    }
                    else
                    {
                        this.OnError(CSSRcon.UnknownResponseType);
                        this.OnConnectionSuccess(false);
                    }
                }
            }
            else
            {
                // S.Connected is already false here, so this reduces to the flag; clearing it
                // means a closure is announced only once.
                if (!S.Connected & this.connected)
                {
                    this.OnServerOutput(CSSRcon.ConnectionClosed);
                    this.connected = false;
                }
            }
            return Success;
        }

        
        /// <summary>
        /// Returns true when the socket ends up not connected, even if Disconnect or Close threw.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                // Exceptions are ignored; success is judged afterwards by whether the socket still
                // reports connected. A socket that disconnected is closed to release its handle.
                S.Disconnect(false);
                S.Close();
            }
            catch (Exception)
            {
            }
            if (!S.Connected)
            {
                OnServerOutput(CSSRcon.CClosed);
                this.connected = false;
                return true;
            }
            else
            {
                OnError(CSSRcon.CCloseFail);
                OnConnectionSuccess(false);
                return false;
            }
            
        }

        
        /// <summary>
        /// Sends the command with request id 2 and returns true only when a reply carrying that id
        /// arrived; its text is then in Result.
        /// </summary>
        public bool ServerCommand(String command)
        {
            if (S.Connected)
            {
                RCONPacket r = new RCONPacket();
                r.RequestId = 2;
                r.ServerDataSent = RCONPacket.SERVERDATA_sent.SERVERDATA_EXECCOMMAND;
                r.String1 = command;
                if (SyncSend(r))
                {
                    // Requires at least the 12 header bytes and byte 4 equal to the id sent; the
                    // last test compares the byte count with only the low byte of the first length
                    // prefix.
                    if (PacketsReceived.Length >= 12 && PacketsReceived[4] == 2 && PacketsReceived.Length > PacketsReceived[0])
                    {                       
                        // Text starts after the first 12 bytes, and trailing NUL bytes are trimmed
                        // before splitting on '\n'. For example, a body "a\nb\n\0\0" yields "a",
                        // "b" and an empty last entry.
                        sResult = Encoding.ASCII.GetString(PacketsReceived, 12, PacketsReceived.Length - 12).TrimEnd('\0').Split('\n');
                        // The second count is PacketsReceived.Length, which is a number of bytes.
                        OnServerOutput(sResult.Length.ToString() + " lines/" + PacketsReceived.Length.ToString() + " packets received");
                        
                        return true;
                    }
                    else
                    {
                        OnError(CSSRcon.UnknownResponseType);
                        return false;
                    }
                }
            }
            else
            {
                if (!S.Connected & this.connected)
                {
                    OnServerOutput(CSSRcon.ConnectionClosed);
                    this.connected = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Lines from the last successful ServerCommand: null until one succeeds, and unchanged by
        /// a failed one.
        /// </summary>
        public String[] Result
        {
            get
            {
                return sResult;
            }
        }
        
        /// <summary>
        /// Returns true when at least one reply byte was read. It waits one second, then polls once
        /// a second up to five more times until a 4-byte length prefix is queued, so a call can
        /// block about six seconds.
        /// </summary>
        private bool SyncSend(RCONPacket p)
        {
            Byte[] PacketData = p.OutputAsBytes();

            if (S.Connected)
            {
                if (S.Send(PacketData, 0, PacketData.Length, SocketFlags.None) == PacketData.Length)
                {
                    Thread.Sleep(1000);
                    for (int i = 0; S.Available < 4 & i < 5; i++)
                    {
                        Thread.Sleep(1000);
                    }
                    // Sized to what is queued now; the loop grows the buffer as more bytes arrive,
                    // and the end trims it to the bytes actually read.
                    PacketsReceived = new byte[S.Available];
                    int received = 0;
                    int lindex = 0;
                    int packetEnd = 0;
                    // Reads whatever is queued, and keeps waiting while the last packet read is
                    // incomplete, so none of its bytes are left in the socket for the next call.
                    while (S.Available > 0 || lindex > packetEnd)
                    {
                        // At least one byte is requested so that, with an incomplete packet and
                        // nothing queued, Receive blocks until the rest arrives.
                        int available = Math.Max(S.Available, 1);
                        if (lindex + available > PacketsReceived.Length)
                        {
                            Array.Resize(ref PacketsReceived, lindex + available);
                        }
                        received = S.Receive(PacketsReceived, lindex, available, SocketFlags.None);
                        if (received <= 0)
                        {
                            break;
                        }
                        lindex = lindex + received;
                        // Advances packetEnd past each packet whose length prefix and body are
                        // fully read. For example, with 14 bytes read and a prefix of 10, 14 - 0 -
                        // 4 = 10 meets the length, so packetEnd becomes 14 and equals lindex.
                        while (lindex - packetEnd >= 4 && lindex - packetEnd - 4 >= (uint)BitConverter.ToInt32(PacketsReceived, packetEnd))
                        {
                            packetEnd = packetEnd + 4 + BitConverter.ToInt32(PacketsReceived, packetEnd);
                        }
                    }
                    if (lindex < PacketsReceived.Length)
                    {
                        Array.Resize(ref PacketsReceived, lindex);
                    }
                    if (lindex > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                if (!S.Connected & this.connected)
                {
                    this.OnServerOutput(CSSRcon.ConnectionClosed);
                    this.connected = false;
                }
            }
            return false;
        }

        /// <summary>
        /// True only after authentication succeeded, until a closure or disconnect is noticed.
        /// </summary>
        public bool Connected
        {
            get
            {
                return this.connected;
            }
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread; nothing is raised when no handler is
        /// attached.
        /// </summary>
        internal void OnServerOutput(String output)
        {
            if (ServerOutput != null)
            {
                ServerOutput(output);
            }
        }

        internal void OnError(String error)
        {
            if (Errors != null)
            {
                Errors(error);
            }
        }

        internal void OnConnectionSuccess(bool info)
        {
            if (ConnectionSuccess != null)
            {
                ConnectionSuccess(info);
            }
        }

        public event StringOutput ServerOutput;

        public event StringOutput Errors;

        public event BoolInfo ConnectionSuccess;
    }
}
