// Stand-in for the remote device at the far end of the link (a phone, say) that runs an OBEX
// Object Push server. It sits as a data processor on each client that the stand-in server accepts
// and answers CONNECT, PUT, GET, ABORT, SETPATH and DISCONNECT as the OBEX specification says,
// with a small maximum packet size of its own, so transfers take several packets. It keeps what is
// put to it and serves that and what its owner gives it (its own vCard, for instance).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using wclCommunication;

namespace wclStubs
{
    public class wclObexObject
    {
        public string Name = "";
        public string Type = "";
        public byte[] Data = new byte[0];
    }

    public class wclObexDevice : wclCustomServerClientDataProcessor
    {
        public const ushort MaxPacketSize = 255;

        private const byte CONTINUE = 0x90;
        private const byte SUCCESS = 0xA0;
        private const byte NOT_FOUND = 0xC4;
        private const byte NOT_IMPLEMENTED = 0xD1;

        private static int FLastConnectionId = 0;

        private List<wclObexObject> FObjects;
        private byte[] FBuffer;
        private ushort FMaxSize;
        private wclObexObject FPut;
        private MemoryStream FPutData;
        private byte[] FGetData;
        private int FGetPos;
        private List<string> FPath;

        /// <summary>
        /// The headers of a packet from Pos on, each with its value: the text or bytes of a
        /// length-prefixed header, else its one or four bytes.
        /// </summary>
        private static List<KeyValuePair<byte, byte[]>> GetHeaders(byte[] Packet, ushort Pos)
        {
            List<KeyValuePair<byte, byte[]>> Headers = new List<KeyValuePair<byte, byte[]>>();
            while (Pos < Packet.Length)
            {
                ushort Next = Pos;
                wclObex.IncPos(ref Packet, ref Next);
                if (Next <= Pos || Next > Packet.Length)
                    break;

                int Start = Pos + ((Packet[Pos] & 0x80) == 0 ? 3 : 1);
                byte[] Value = new byte[Next - Start];
                Array.Copy(Packet, Start, Value, 0, Value.Length);
                Headers.Add(new KeyValuePair<byte, byte[]>(Packet[Pos], Value));
                Pos = Next;
            }
            return Headers;
        }

        private static string GetText(byte Id, byte[] Value)
        {
            Encoding Enc = Id == wclObex.wcl_OBEX_HEADER_TYPE ? Encoding.ASCII : Encoding.BigEndianUnicode;
            return Enc.GetString(Value).TrimEnd('\0');
        }

        private void Respond(byte Code)
        {
            byte[] Packet = new byte[3];
            wclObex.AddPacketId(Code, 3, ref Packet);
            Write(Packet);
        }

        private void Connect(byte[] Packet)
        {
            FMaxSize = Math.Min(MaxPacketSize, (ushort)((Packet[5] << 8) + Packet[6]));

            byte[] Res = new byte[12];
            wclObex.AddPacketId(SUCCESS, 12, ref Res);
            Res[3] = wclObex.wcl_OBEX_VERSION;
            Res[4] = 0;
            Res[5] = (byte)(MaxPacketSize >> 8);
            Res[6] = (byte)MaxPacketSize;
            ushort Pos = 7;
            wclObex.AddConnectionId((uint)Interlocked.Increment(ref FLastConnectionId), ref Res, ref Pos);
            Write(Res);
        }

        /// <summary>
        /// Name, type and body arrive across the packets of a PUT; the final one stores the object.
        /// </summary>
        private void Put(byte[] Packet, bool Final)
        {
            if (FPut == null)
            {
                FPut = new wclObexObject();
                FPutData = new MemoryStream();
            }

            foreach (KeyValuePair<byte, byte[]> Header in GetHeaders(Packet, 3))
            {
                if (Header.Key == wclObex.wcl_OBEX_HEADER_NAME)
                    FPut.Name = GetText(Header.Key, Header.Value);
                else if (Header.Key == wclObex.wcl_OBEX_HEADER_TYPE)
                    FPut.Type = GetText(Header.Key, Header.Value);
                else if (Header.Key == wclObex.wcl_OBEX_HEADER_BODY || Header.Key == wclObex.wcl_OBEX_HEADER_END_BODY)
                    FPutData.Write(Header.Value, 0, Header.Value.Length);
            }

            if (!Final)
            {
                Respond(CONTINUE);
                return;
            }

            FPut.Data = FPutData.ToArray();
            lock (FObjects)
            {
                FObjects.Add(FPut);
            }
            FPut = null;
            Respond(SUCCESS);
        }

        /// <summary>
        /// The first GET names the object by type, name or both; the body then goes out in
        /// packets, each asked for by a further GET, the first with the object's length.
        /// </summary>
        private void Get(byte[] Packet, bool Final)
        {
            bool First = FGetData == null;
            if (First)
            {
                string Name = "";
                string Type = "";
                foreach (KeyValuePair<byte, byte[]> Header in GetHeaders(Packet, 3))
                {
                    if (Header.Key == wclObex.wcl_OBEX_HEADER_NAME)
                        Name = GetText(Header.Key, Header.Value);
                    else if (Header.Key == wclObex.wcl_OBEX_HEADER_TYPE)
                        Type = GetText(Header.Key, Header.Value);
                }

                lock (FObjects)
                {
                    foreach (wclObexObject Obj in FObjects)
                    {
                        if ((Name == "" || Obj.Name == Name) && (Type == "" || Obj.Type == Type))
                        {
                            FGetData = Obj.Data;
                            break;
                        }
                    }
                }
                if (FGetData == null)
                {
                    Respond(NOT_FOUND);
                    return;
                }
                FGetPos = 0;
            }

            if (!Final)
            {
                Respond(CONTINUE);
                return;
            }

            ushort Room = (ushort)(FMaxSize - 6 - (First ? 5 : 0));
            int Left = FGetData.Length - FGetPos;
            bool Last = Left <= Room;
            ushort Size = (ushort)(Last ? Left : Room);

            ushort Len = (ushort)(Size + 6 + (First ? 5 : 0));
            byte[] Res = new byte[Len];
            wclObex.AddPacketId(Last ? SUCCESS : CONTINUE, Len, ref Res);
            ushort Pos = 3;
            if (First)
                wclObex.AddLength((uint)FGetData.Length, ref Res, ref Pos);
            Res[Pos] = Last ? wclObex.wcl_OBEX_HEADER_END_BODY : wclObex.wcl_OBEX_HEADER_BODY;
            Res[Pos + 1] = (byte)((Size + 3) >> 8);
            Res[Pos + 2] = (byte)(Size + 3);
            Array.Copy(FGetData, FGetPos, Res, Pos + 3, Size);

            FGetPos += Size;
            if (Last)
                FGetData = null;
            Write(Res);
        }

        /// <summary>
        /// Moves down into the named folder, up one level, or back to the root for no name.
        /// </summary>
        private void SetPath(byte[] Packet)
        {
            string Name = "";
            foreach (KeyValuePair<byte, byte[]> Header in GetHeaders(Packet, 5))
            {
                if (Header.Key == wclObex.wcl_OBEX_HEADER_NAME)
                    Name = GetText(Header.Key, Header.Value);
            }

            if ((Packet[3] & wclObex.wcl_OBEX_SETPATH_FLAGS_LEVEL_UP) != 0)
            {
                if (FPath.Count == 0)
                {
                    Respond(NOT_FOUND);
                    return;
                }
                FPath.RemoveAt(FPath.Count - 1);
            }
            else if (Name == "")
                FPath.Clear();
            else
                FPath.Add(Name);
            Respond(SUCCESS);
        }

        private void ProcessRequest(byte[] Packet)
        {
            bool Final = (Packet[0] & 0x80) != 0;
            switch (Packet[0])
            {
                case wclObex.wcl_OBEX_OPCODE_CONNECT:
                    Connect(Packet);
                    break;
                case wclObex.wcl_OBEX_OPCODE_PUT:
                case wclObex.wcl_OBEX_OPCODE_PUT | 0x80:
                    Put(Packet, Final);
                    break;
                case wclObex.wcl_OBEX_OPCODE_GET:
                case wclObex.wcl_OBEX_OPCODE_GET | 0x80:
                    Get(Packet, Final);
                    break;
                case wclObex.wcl_OBEX_OPCODE_SETPATH:
                    SetPath(Packet);
                    break;
                case wclObex.wcl_OBEX_OPCODE_ABORT:
                    FPut = null;
                    FGetData = null;
                    Respond(SUCCESS);
                    break;
                case wclObex.wcl_OBEX_OPCODE_DISCONNECT:
                    FPath.Clear();
                    Respond(SUCCESS);
                    break;
                default:
                    Respond(NOT_IMPLEMENTED);
                    break;
            }
        }

        /// <summary>
        /// Requests may arrive split across reads or several in one; each whole packet is answered.
        /// </summary>
        protected override void ProcessData(byte[] Data)
        {
            byte[] Buffer = new byte[FBuffer.Length + Data.Length];
            Array.Copy(FBuffer, Buffer, FBuffer.Length);
            Array.Copy(Data, 0, Buffer, FBuffer.Length, Data.Length);
            FBuffer = Buffer;

            while (FBuffer.Length >= wclObex.wcl_OPH_PACKET_LENGTH)
            {
                int Len = (FBuffer[1] << 8) + FBuffer[2];
                if (Len < wclObex.wcl_OPH_PACKET_LENGTH)
                {
                    FBuffer = new byte[0];
                    break;
                }
                if (Len > FBuffer.Length)
                    break;

                byte[] Packet = new byte[Len];
                Array.Copy(FBuffer, Packet, Len);
                Buffer = new byte[FBuffer.Length - Len];
                Array.Copy(FBuffer, Len, Buffer, 0, Buffer.Length);
                FBuffer = Buffer;

                ProcessRequest(Packet);
            }
        }

        /// <summary>
        /// Objects is the device's store, shared by every client it serves.
        /// </summary>
        public wclObexDevice(wclServerClientDataConnection Connection, List<wclObexObject> Objects)
            : base(Connection)
        {
            FObjects = Objects;
            FBuffer = new byte[0];
            FMaxSize = MaxPacketSize;
            FPath = new List<string>();
        }
    }
}
