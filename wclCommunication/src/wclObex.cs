using System;
using System.Text;
using wclCommon;

namespace wclCommunication
{
    /// <summary>
    /// OBEX constants and the helpers that build and read OBEX packets. A packet starts with its
    /// opcode (or response code) and its big-endian length; headers follow, and the top two bits of
    /// a header id tell its kind: 0x00 null-terminated big-endian Unicode text and 0x40 a byte
    /// sequence, both with a two-byte length that counts the whole header, 0x80 one byte and 0xC0
    /// four bytes.
    /// </summary>
    public static class wclObex
    {
        // Request opcodes as sent; the final bit (0x80) is part of the ones that are always final.
        public const byte wcl_OBEX_OPCODE_CONNECT = 0x80;
        public const byte wcl_OBEX_OPCODE_DISCONNECT = 0x81;
        public const byte wcl_OBEX_OPCODE_PUT = 0x02;
        public const byte wcl_OBEX_OPCODE_GET = 0x03;
        /// <summary>
        /// The opcode the specification reserves; no request uses it, so it stands for "no request".
        /// </summary>
        public const byte wcl_OBEX_OPCODE_RESERVED = 0x04;
        public const byte wcl_OBEX_OPCODE_SETPATH = 0x85;
        public const byte wcl_OBEX_OPCODE_ABORT = 0xFF;

        // Response codes without the final bit.
        public const byte wcl_OBEX_RESPONSE_CONTINUE = 0x10;
        public const byte wcl_OBEX_RESPONSE_SUCCESS = 0x20;

        public const byte wcl_OBEX_HEADER_NAME = 0x01;
        public const byte wcl_OBEX_HEADER_DESCRIPTION = 0x05;
        public const byte wcl_OBEX_HEADER_TYPE = 0x42;
        public const byte wcl_OBEX_HEADER_TARGET = 0x46;
        public const byte wcl_OBEX_HEADER_BODY = 0x48;
        public const byte wcl_OBEX_HEADER_END_BODY = 0x49;
        public const byte wcl_OBEX_HEADER_WHO = 0x4A;
        public const byte wcl_OBEX_HEADER_APPPARAM = 0x4C;
        public const byte wcl_OBEX_HEADER_LENGTH = 0xC3;
        public const byte wcl_OBEX_HEADER_CONNECTION_ID = 0xCB;

        public const ushort wcl_OPH_PACKET_LENGTH = 3;
        public const byte wcl_OBEX_VERSION = 0x10;

        public const byte wcl_OBEX_SETPATH_FLAGS_LEVEL_UP = 0x01;
        public const byte wcl_OBEX_SETPATH_FLAGS_NO_CREATION = 0x02;

        /// <summary>
        /// Response codes that map, in this order, to WCL_E_OBEX_CONTINUE and the codes after it.
        /// </summary>
        private static readonly byte[] Responses = new byte[] {
            0x10, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35,
            0x40, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4A, 0x4B, 0x4C, 0x4D, 0x4E, 0x4F,
            0x50, 0x51, 0x52, 0x53, 0x54, 0x55, 0x60, 0x61 };

        private static void AddWord(ushort Value, ref byte[] Buffer, ushort Pos)
        {
            Buffer[Pos] = wclHelpers.HiByte(Value);
            Buffer[Pos + 1] = wclHelpers.LoByte(Value);
        }

        private static void AddHeader(byte Id, byte[] Data, ref byte[] Buffer, ref ushort Pos)
        {
            Buffer[Pos] = Id;
            AddWord((ushort)(Data.Length + 3), ref Buffer, (ushort)(Pos + 1));
            Array.Copy(Data, 0, Buffer, Pos + 3, Data.Length);
            Pos = (ushort)(Pos + Data.Length + 3);
        }

        private static void AddUInt(byte Id, uint Value, ref byte[] Buffer, ref ushort Pos)
        {
            Buffer[Pos] = Id;
            AddWord(wclHelpers.HiWord(Value), ref Buffer, (ushort)(Pos + 1));
            AddWord(wclHelpers.LoWord(Value), ref Buffer, (ushort)(Pos + 3));
            Pos += 5;
        }

        /// <summary>
        /// Returns the position of the first header with the given id from Pos to Len, or -1.
        /// </summary>
        private static int FindHeader(byte Id, ref byte[] Buffer, ushort Len, ushort Pos)
        {
            while (Pos < Len && Pos < Buffer.Length)
            {
                if (Buffer[Pos] == Id)
                    return Pos;
                ushort Prev = Pos;
                IncPos(ref Buffer, ref Pos);
                // a header that claims no length ends the search
                if (Pos <= Prev)
                    break;
            }
            return -1;
        }

        public static void AddPacketId(byte Id, ushort Len, ref byte[] Buffer)
        {
            Buffer[0] = Id;
            AddWord(Len, ref Buffer, 1);
        }

        public static void AddConnectionId(uint Id, ref byte[] Buffer, ref ushort Pos)
        {
            if (Id != 0)
                AddUInt(wcl_OBEX_HEADER_CONNECTION_ID, Id, ref Buffer, ref Pos);
        }

        public static void AddLength(uint Length, ref byte[] Buffer, ref ushort Pos)
        {
            AddUInt(wcl_OBEX_HEADER_LENGTH, Length, ref Buffer, ref Pos);
        }

        public static void AddName(string Name, ref byte[] Buffer, ref ushort Pos)
        {
            if (!string.IsNullOrEmpty(Name))
                AddHeader(wcl_OBEX_HEADER_NAME, Encoding.BigEndianUnicode.GetBytes(Name + "\0"), ref Buffer, ref Pos);
        }

        public static void AddDescription(string Description, ref byte[] Buffer, ref ushort Pos)
        {
            if (!string.IsNullOrEmpty(Description))
                AddHeader(wcl_OBEX_HEADER_DESCRIPTION, Encoding.BigEndianUnicode.GetBytes(Description + "\0"), ref Buffer, ref Pos);
        }

        public static void AddMime(string Mime, ref byte[] Buffer, ref ushort Pos)
        {
            if (!string.IsNullOrEmpty(Mime))
                AddHeader(wcl_OBEX_HEADER_TYPE, Encoding.ASCII.GetBytes(Mime + "\0"), ref Buffer, ref Pos);
        }

        public static void AddTarget(Guid Target, ref byte[] Buffer, ref ushort Pos)
        {
            if (Target != Guid.Empty)
                AddHeader(wcl_OBEX_HEADER_TARGET, Target.ToByteArray(true), ref Buffer, ref Pos);
        }

        public static void AddWho(Guid Who, ref byte[] Buffer, ref ushort Pos)
        {
            if (Who != Guid.Empty)
                AddHeader(wcl_OBEX_HEADER_WHO, Who.ToByteArray(true), ref Buffer, ref Pos);
        }

        /// <summary>
        /// Steps Pos over the header it points at.
        /// </summary>
        public static void IncPos(ref byte[] Buffer, ref ushort Pos)
        {
            switch (Buffer[Pos] & 0xC0)
            {
                case 0x80:
                    Pos += 2;
                    break;
                case 0xC0:
                    Pos += 5;
                    break;
                default:
                    Pos = (ushort)(Pos + ((Buffer[Pos + 1] << 8) + Buffer[Pos + 2]));
                    break;
            }
        }

        /// <summary>
        /// The text of the first Description header from Pos to Len, or "" when there is none.
        /// </summary>
        public static string GetDescription(ref byte[] Buffer, ushort Len, ushort Pos)
        {
            int Header = FindHeader(wcl_OBEX_HEADER_DESCRIPTION, ref Buffer, Len, Pos);
            if (Header < 0)
                return "";

            int Size = (Buffer[Header + 1] << 8) + Buffer[Header + 2] - 3;
            return Encoding.BigEndianUnicode.GetString(Buffer, Header + 3, Size).TrimEnd('\0');
        }

        private static uint GetUInt(byte Id, ref byte[] Buffer, ushort Len, ushort Pos)
        {
            int Header = FindHeader(Id, ref Buffer, Len, Pos);
            if (Header < 0)
                return 0;
            return ((uint)Buffer[Header + 1] << 24) | ((uint)Buffer[Header + 2] << 16) | ((uint)Buffer[Header + 3] << 8) |
                Buffer[Header + 4];
        }

        /// <summary>
        /// The value of the Length header from Pos to Len, or 0 when there is none.
        /// </summary>
        public static uint GetLength(ref byte[] Buffer, ushort Len, ushort Pos)
        {
            return GetUInt(wcl_OBEX_HEADER_LENGTH, ref Buffer, Len, Pos);
        }

        /// <summary>
        /// The value of the Connection Id header from Pos to Len, or 0 when there is none.
        /// </summary>
        public static uint GetConnectionId(ref byte[] Buffer, ushort Len, ushort Pos)
        {
            return GetUInt(wcl_OBEX_HEADER_CONNECTION_ID, ref Buffer, Len, Pos);
        }

        /// <summary>
        /// Turns a response code without its final bit into an error code: Success is
        /// WCL_E_SUCCESS, the other codes of the specification their WCL_E_OBEX code, and anything
        /// else WCL_E_OBEX_UNEXPECTED.
        /// </summary>
        public static int DecodeError(byte Code)
        {
            if (Code == wcl_OBEX_RESPONSE_SUCCESS)
                return wclErrors.WCL_E_SUCCESS;

            int Index = Array.IndexOf(Responses, Code);
            if (Index < 0)
                return wclConnectionErrors.WCL_E_OBEX_UNEXPECTED;
            return wclConnectionErrors.WCL_E_OBEX_CONTINUE + Index;
        }
    }
}
