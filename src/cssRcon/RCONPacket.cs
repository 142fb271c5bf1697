using System;
using System.Text;

namespace cssRcon
{
    /// <summary>
    /// One request packet: size, RequestId, type, String1 and two zero bytes, little-endian.
    /// </summary>
    public class RCONPacket
    {
        public enum SERVERDATA_sent
        {
            SERVERDATA_EXECCOMMAND = 2,
            SERVERDATA_AUTH = 3
        }

        public int RequestId;
        public string String1;
        public SERVERDATA_sent ServerDataSent;

        public byte[] OutputAsBytes()
        {
            byte[] body = Encoding.ASCII.GetBytes(this.String1);
            byte[] packet = new byte[4 + 4 + 4 + body.Length + 2];
            this.WriteInt(packet, 0, packet.Length - 4);
            this.WriteInt(packet, 4, this.RequestId);
            this.WriteInt(packet, 8, (int)this.ServerDataSent);
            Array.Copy(body, 0, packet, 12, body.Length);
            return packet;
        }

        private void WriteInt(byte[] packet, int offset, int value)
        {
            for (int i = 0; i < 4; i++)
            {
                packet[offset + i] = (byte)(value >> (8 * i));
            }
        }
    }
}
