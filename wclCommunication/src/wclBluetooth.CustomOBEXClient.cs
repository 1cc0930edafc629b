using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using wclCommon;
using System.Runtime.CompilerServices;

namespace wclCommunication
{
    /// <summary>
    /// Base OBEX client. It builds request packets and parses the responses that arrive through
    /// ProcessData. Only one request is outstanding at a time: FRequest holds its opcode and is
    /// RESERVED when idle, and every request method refuses with OPERATION_IN_PROGRESS otherwise.
    /// Results are reported through the Do* virtual methods.
    /// </summary>
    public abstract class wclCustomObexClient : wclCustomClientDataProcessor
    {
        private bool FAbort;
        private string FAbortDescription;
        /// <summary>
        /// Received bytes accumulate here until a whole packet, whose length is in bytes 1 and 2,
        /// is present. FBufferSize counts the valid bytes.
        /// </summary>
        private byte[] FBuffer;
        private uint FBufferSize;
        private bool FConnected;
        /// <summary>
        /// Zero means the server sent no connection id. Requests then omit the Connection Id header
        /// and allocate 5 fewer bytes.
        /// </summary>
        private uint FConnectionId;
        private string FDescription;
        /// <summary>
        /// Maximum packet size from the Connect response. Put sizes its body chunks to fit it.
        /// </summary>
        private ushort FMaxSize;
        /// <summary>
        /// Opcode that was pending when an Abort was sent, so ProcessAbort knows which completion
        /// to raise.
        /// </summary>
        private byte FPrevRequest;
        private byte FRequest;
        /// <summary>
        /// Object size from a Get Length header. It stays zero until one is seen.
        /// </summary>
        private uint FSize;
        private System.IO.Stream FStream;

        /// <summary>
        /// Returns the client to the disconnected, idle state. Called from the constructor, after a
        /// successful Disconnect response and in Free. Any partially received packet is discarded.
        /// </summary>
        private void InitParameters()
        {
            // release the buffer memory
            if (FBuffer != null)
                FBuffer = null;

            // init the class parameters
            FAbort = false;
            FAbortDescription = "";
            FBufferSize = 0;
            FConnected = false;
            FConnectionId = 0;
            FDescription = "";
            FMaxSize = 0;
            FPrevRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
            FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
            FSize = 0;
            FStream = null;
        }

        /// <summary>
        /// Sends an Abort request. Its length is 3 bytes of opcode and length, plus 5 for a
        /// Connection Id, plus 2 bytes per description character and 5. Example: with a connection
        /// id and the description "stop", 3 + 5 + 8 + 5 = 21.
        /// </summary>
        private int ExecuteAbort()
        {
            ushort Len = 3;

            // calculate the packet length
            if (FConnectionId != 0)
                Len += 5;            
            if (FAbortDescription != "")
                Len = (ushort)(Len + (FAbortDescription.Length * 2) + 5);

            // create the packet buffer
            byte[] Buffer = new byte[Len];

            // add the packet id
            wclObex.AddPacketId(wclObex.wcl_OBEX_OPCODE_ABORT, Len, ref Buffer);

            ushort Pos = 3;
            // add connection id if any
            wclObex.AddConnectionId(FConnectionId, ref Buffer, ref Pos);
            // add description if any
            wclObex.AddDescription(FAbortDescription, ref Buffer, ref Pos);

            // save the operation request
            FPrevRequest = FRequest;
            FRequest = wclObex.wcl_OBEX_OPCODE_ABORT;

            // send the buffer data
            int Result = Write(Buffer);
            // check for writing error
            if (Result != wclErrors.WCL_E_SUCCESS)
            {
                FRequest = FPrevRequest;
                FPrevRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
            }

            // The abort flag is cleared whether or not the write succeeded, so a failed abort is
            // not retried on the next CONTINUE.
            FAbort = false;
            FAbortDescription = "";

            return Result;
        }

        /// <summary>
        /// Abort response. The status is not checked: any reply ends the interrupted operation with
        /// TERMINATED_BY_USER and passes on the server's description. FRequest is already idle when
        /// the event fires.
        /// </summary>
        private void ProcessAbort(ref byte[] Buffer)
        {
            FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;

            // get the packet length
            ushort Len = (ushort)((Buffer[1] << 8) + Buffer[2]);

            // get the response description
            string Desc = wclObex.GetDescription(ref Buffer, Len, 3);

            switch (FPrevRequest)
            {
                case wclObex.wcl_OBEX_OPCODE_PUT: // operation has aborted while Put operation
                    // save the stream and clear it
                    Stream Stream = FStream;
                    FStream = null;
                    DoPutComplete(wclConnectionErrors.WCL_E_OBEX_OPERATION_TERMINATED_BY_USER, Desc, Stream);
                    break;
                case wclObex.wcl_OBEX_OPCODE_GET: // operation has aborted while Get operation
                    // save the stream and clear it
                    Stream = FStream;
                    FStream = null;
                    // clear description and size
                    FSize = 0;
                    FDescription = "";
                    DoGetComplete(wclConnectionErrors.WCL_E_OBEX_OPERATION_TERMINATED_BY_USER, Desc, Stream);
                    break;
                case wclObex.wcl_OBEX_OPCODE_SETPATH: // operation has aborted while Set Path operation
                    // clear Set Path result
                    DoSetPathComplete(wclConnectionErrors.WCL_E_OBEX_OPERATION_TERMINATED_BY_USER, Desc);
                    break;
            }

            FPrevRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
        }

        /// <summary>
        /// Connect response layout: opcode, 2-byte length, version, flags, 2-byte maximum packet
        /// size, then headers from offset 7. A success shorter than 7 bytes is reported as
        /// INVALID_ARGUMENT because the size cannot be read.
        /// </summary>
        private void ProcessConnect(ref byte[] Buffer)
        {
            FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
            // check the response status
            byte OrigStatus = (byte)(Buffer[0] & 127);
            // get the response length
            ushort Len = (ushort)((Buffer[1] << 8) + Buffer[2]);
            // get the response description
            string Desc = wclObex.GetDescription(ref Buffer, Len, 7);

            int Error;
            // check if the operation was successful
            if ((OrigStatus == wclObex.wcl_OBEX_RESPONSE_SUCCESS) && (Len >= 7))
            {
                // get the maximum packet size
                FMaxSize = (ushort)((Buffer[5] << 8) + Buffer[6]);
                // get the connection id if any
                FConnectionId = wclObex.GetConnectionId(ref Buffer, Len, 7);
                // client is connected now
                FConnected = true;
                Error = wclErrors.WCL_E_SUCCESS;
            }
            else
                if (OrigStatus == wclObex.wcl_OBEX_RESPONSE_SUCCESS)
                    // the response is too short to carry the connection parameters
                    Error = wclErrors.WCL_E_INVALID_ARGUMENT;
                else
                    // decoding the error
                    Error = wclObex.DecodeError(OrigStatus);

            DoConnect(Error, Desc);
        }

        /// <summary>
        /// Disconnect response. On success all state is reset before OnDisconnect, so Connected is
        /// already false in the handler. On failure the client stays connected.
        /// </summary>
        private void ProcessDisconnect(ref byte[] Buffer)
        {
            FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
            // check the response status
            byte OrigStatus = (byte)(Buffer[0] & 127);
            // get the response length
            ushort Len = (ushort)((Buffer[1] << 8) + Buffer[2]);
            // get the response description
            string Desc = wclObex.GetDescription(ref Buffer, Len, 3);

            int Error;
            // check if the operation was successful
            if (OrigStatus == wclObex.wcl_OBEX_RESPONSE_SUCCESS)
            {
                // client is disconnected now
                InitParameters();
                Error = wclErrors.WCL_E_SUCCESS;
            }
            else
                // disconnecton error
                Error = wclConnectionErrors.WCL_E_OBEX_UNEXPECTED;

            DoDisconnect(Error, Desc);
        }

        /// <summary>
        /// Get response. Each CONTINUE response carries one chunk, and the client answers with
        /// another final-bit GET until a different status arrives. Only the first Body or
        /// End-of-Body header in a packet is written to the stream.
        /// </summary>
        private void ProcessGet(ref byte[] Buffer)
        {
            // check the response status
            byte OrigStatus = (byte)(Buffer[0] & 127);
            // get the response length
            ushort Len = (ushort)((Buffer[1] << 8) + Buffer[2]);

            // do the progress event
            if (FSize == 0)
                DoProgress((uint)FStream.Length, (uint)FStream.Position);
            else
                DoProgress(FSize, (uint)FStream.Position);

            // check if the operation was successful
            // or it was a part of file sending
            if ((OrigStatus == wclObex.wcl_OBEX_RESPONSE_CONTINUE) ||
                (OrigStatus == wclObex.wcl_OBEX_RESPONSE_SUCCESS))
            {
                // check if we have initialized file size
                if (FSize == 0)
                    FSize = wclObex.GetLength(ref Buffer, Len, 3);
                // check if we have initialized file description
                if (FDescription == "")
                    FDescription = wclObex.GetDescription(ref Buffer, Len, 3);

                // parse the file data
                ushort Pos = 3;
                // search for the file body header id
                while (Pos < Len)
                {
                    // get the header id
                    byte Id = Buffer[Pos];

                    // check for body header id for the file data
                    if ((Id == wclObex.wcl_OBEX_HEADER_BODY) || (Id == wclObex.wcl_OBEX_HEADER_END_BODY))
                    {
                        // inc the position
                        Pos++;
                        // the header length must fit into the packet
                        if (Pos + 2 > Len)
                            break;
                        // HeaderLen counts its own 3 bytes of id and length. A value below 3, or
                        // one running past the packet end, stops parsing without writing. Example:
                        // HeaderLen 103 with its id at offset 6 and Len 109 writes 100 bytes.
                        ushort HeaderLen = (ushort)((Buffer[Pos] << 8) + Buffer[Pos + 1]);
                        if ((HeaderLen < 3) || (Pos - 1 + HeaderLen > Len))
                            break;
                        // calculate the file body chunk length
                        ushort BodyLen = (ushort)(HeaderLen - 3);
                        // inc the position
                        Pos += 2;
                        // save the body data into the stream
                        FStream.Write(Buffer, Pos, BodyLen);
                        break;
                    }

                    // go to next header
                    wclObex.IncPos(ref Buffer, ref Pos);
                }

                // check if this response requires turning to next file data chunk
                if (OrigStatus == wclObex.wcl_OBEX_RESPONSE_CONTINUE)
                {
                    // check if request to abort the operation
                    if (FAbort)
                    {
                        // Abort is sent in place of the next GET, and only when the server asks to
                        // continue. Its result arrives through ProcessAbort.
                        int Error = ExecuteAbort();
                        // check for the execution error
                        if (Error != wclErrors.WCL_E_SUCCESS)
                        {
                            FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
                            // save the stream and clear it
                            Stream Stream = FStream;
                            FStream = null;
                            // clear description and size
                            FDescription = "";
                            FSize = 0;
                            DoGetComplete(Error, "", Stream);
                        }
                    }
                    else
                    {
                        // The follow-up GET carries only the connection id; the server continues
                        // the same object.
                        Len = 3;
                        // calculate the packet length
                        if (FConnectionId != 0)
                            Len += 5;

                        // create the packet buffer
                        byte[] Buffer2 = new byte[Len];

                        // add the packet id
                        wclObex.AddPacketId((byte)(wclObex.wcl_OBEX_OPCODE_GET | 128), Len, ref Buffer2);

                        Pos = 3;
                        // add connection id if any
                        wclObex.AddConnectionId(FConnectionId, ref Buffer2, ref Pos);

                        int Error = Write(Buffer2);
                        // check for the writing error
                        if (Error != wclErrors.WCL_E_SUCCESS)
                        {
                            FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
                            // save the stream and clear it
                            Stream Stream = FStream;
                            FStream = null;
                            // clear description and size
                            FDescription = "";
                            FSize = 0;
                            DoGetComplete(Error, "", Stream);
                        }
                    }
                }
            }

            // check if the operation is done OR some error comes 
            // actually the file received entirely when success was responded
            if (OrigStatus != wclObex.wcl_OBEX_RESPONSE_CONTINUE)
            {
                // get the buffer used description
                string Desc = wclObex.GetDescription(ref Buffer, Len, 3);
                // check if it is an empty
                if (Desc == "")
                    // then it was specified during request
                    Desc = FDescription;

                // init the stream information
                Stream Stream = FStream;
                FStream = null;
                // clear description and size
                FDescription = "";
                FSize = 0;
                // an abort asked for too late ends with the operation
                FAbort = false;
                FAbortDescription = "";

                // FRequest is cleared before the event so the handler can start the next request.
                FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
                int Error = wclObex.DecodeError(OrigStatus);
                DoGetComplete(Error, Desc, Stream);
            }
        }

        /// <summary>
        /// Put response. On CONTINUE the next chunk, or an Abort if one was requested, is sent. Any
        /// other status ends the Put.
        /// </summary>
        private void ProcessPut(ref byte[] Buffer)
        {
            // check the response status
            byte OrigStatus = (byte)(Buffer[0] & 127);

            // do the progress event
            if ((FStream != null) && (FStream.Length > 0))
                DoProgress((uint)FStream.Length, (uint)FStream.Position);

            // check if the operation was successful
            // or it was a part of file sending
            if (OrigStatus == wclObex.wcl_OBEX_RESPONSE_CONTINUE)
            {
                // check if request to abort the operation
                if (FAbort)
                {
                    int Error = ExecuteAbort();
                    // check for the execution error
                    if (Error != wclErrors.WCL_E_SUCCESS)
                    {
                        FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
                        // save the stream and clear it
                        Stream Stream = FStream;
                        FStream = null;
                        DoPutComplete(Error, "", Stream);
                        // quit from method
                        return;
                    }
                }
                else
                {
                    // calculate the packet length
                    ushort AddBufLen = 6;
                    // check if we use the connection id
                    if (FConnectionId != 0)
                        AddBufLen += 5;

                    // calculate the maximum data chunk len
                    ushort Len = (ushort)(FMaxSize - AddBufLen);

                    // check if there is small data unsent
                    bool Next;
                    // The comparison is strict. When the remainder exactly equals the chunk size,
                    // that packet goes out without the final bit, and the next CONTINUE sends an
                    // empty End-of-Body packet.
                    if ((FStream.Length - FStream.Position) < Len)
                    {
                        Len = (ushort)(FStream.Length - FStream.Position);
                        Next = true;
                    }
                    else
                        Next = false;

                    // init packet length
                    AddBufLen = (ushort)(AddBufLen + Len);
                    // create the packet
                    byte[] Buffer2 = new byte[AddBufLen];

                    // add the packet id
                    wclObex.AddPacketId(wclObex.wcl_OBEX_OPCODE_PUT, AddBufLen, ref Buffer2);

                    // check if we have last data chunk to send it
                    if (Next)
                        Buffer2[0] = (byte)(Buffer2[0] | 128);

                    ushort Pos = 3;
                    // add connection id if any
                    wclObex.AddConnectionId(FConnectionId, ref Buffer2, ref Pos);

                    // add the file data chunk
                    if (Next)
                        Buffer2[Pos] = wclObex.wcl_OBEX_HEADER_END_BODY;
                    else
                        Buffer2[Pos] = wclObex.wcl_OBEX_HEADER_BODY;
                    // The body header length includes its own 3 bytes.
                    Buffer2[Pos + 1] = wclHelpers.HiByte((ushort)(Len + 3));
                    Buffer2[Pos + 2] = wclHelpers.LoByte((ushort)(Len + 3));
                    Pos += 3;
                    // read the data from the stream
                    FStream.Read(Buffer2, Pos, Len);

                    int Error = Write(Buffer2);
                    // check for the writing error
                    if (Error != wclErrors.WCL_E_SUCCESS)
                    {
                        FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
                        // save the stream and clear it
                        Stream Stream = FStream;
                        FStream = null;
                        DoPutComplete(Error, "", Stream);
                    }
                }
            }
            else
            {
                FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
                // get the packet length
                ushort Len = (ushort)((Buffer[1] << 8) + Buffer[2]);
                // get the response description
                string Desc = wclObex.GetDescription(ref Buffer, Len, 3);

                // save the stream and clear it
                Stream Stream = FStream;
                FStream = null;
                // an abort asked for too late ends with the operation
                FAbort = false;
                FAbortDescription = "";

                int Error = wclObex.DecodeError(OrigStatus);
                DoPutComplete(Error, Desc, Stream);
            }
        }

        /// <summary>
        /// SetPath response. The status is decoded directly, and FRequest is cleared first so the
        /// handler can send another request.
        /// </summary>
        private void ProcessSetPath(ref byte[] Buffer)
        {
            FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
            // check the response status
            byte OrigStatus = (byte)(Buffer[0] & 127);
            // get the response length
            ushort Len = (ushort)((Buffer[1] << 8) + Buffer[2]);
            // get the response description
            string Desc = wclObex.GetDescription(ref Buffer, Len, 3);

            DoSetPathComplete(wclObex.DecodeError(OrigStatus), Desc);
        }

        /// <summary>
        /// Routes the response by the pending opcode. A packet arriving while no request is pending
        /// is ignored, but ProcessData still consumes it.
        /// </summary>
        private void ProcessResponse(ref byte[] Buffer)
        {
            // check the request type
            switch (FRequest)
            {
                case wclObex.wcl_OBEX_OPCODE_CONNECT:
                    ProcessConnect(ref Buffer);
                    break;
                case wclObex.wcl_OBEX_OPCODE_DISCONNECT:
                    ProcessDisconnect(ref Buffer);
                    break;
                case wclObex.wcl_OBEX_OPCODE_PUT:
                    ProcessPut(ref Buffer);
                    break;
                case wclObex.wcl_OBEX_OPCODE_GET:
                    ProcessGet(ref Buffer);
                    break;
                case wclObex.wcl_OBEX_OPCODE_ABORT:
                    ProcessAbort(ref Buffer);
                    break;
                case wclObex.wcl_OBEX_OPCODE_SETPATH:
                    ProcessSetPath(ref Buffer);
                    break;
            }
        }

        /// <summary>
        /// Connect packet: 7 fixed bytes (opcode, length, version, flags, maximum size). Target and
        /// Who headers add 19 bytes each (3 bytes of header plus 16 of GUID), and Guid.Empty leaves
        /// them out. A description adds 2 bytes per character plus 5. Example: target only, no
        /// description gives 26.
        /// </summary>
        protected int Connect(System.Guid Target, System.Guid Who, string Description)
        {
            // check if we already connected
            if (FConnected)
                return wclConnectionErrors.WCL_E_OBEX_CONNECTED;

            // check if we could send a request
            if (FRequest != wclObex.wcl_OBEX_OPCODE_RESERVED)
                return wclConnectionErrors.WCL_E_OBEX_OPERATION_IN_PROGRESS;

            // calculate the packet length
            ushort Len = 7;
            // check if we need to add the target identifier
            if (Target != Guid.Empty)
                Len += 19;
            // check if we need to add the who identifier
            if (Who != Guid.Empty)
                Len += 19;
            // check if we need to add the packet description
            if (Description != "")
                Len = (ushort)(Len + (Description.Length * 2) + 5);

            // create the packet buffer
            byte[] Buffer = new byte[Len];

            // add the packet id
            wclObex.AddPacketId(wclObex.wcl_OBEX_OPCODE_CONNECT, Len, ref Buffer);

            // add OBEX version
            Buffer[3] = wclObex.wcl_OBEX_VERSION;
            // add zero flags
            Buffer[4] = 0;
            // add the max packet size
            Buffer[5] = 0xff;
            Buffer[6] = 0xff;

            ushort Pos = 7;
            // check if we need to add the target id
            wclObex.AddTarget(Target, ref Buffer, ref Pos);

            // check if we need to add the who id
            wclObex.AddWho(Who, ref Buffer, ref Pos);

            // check if we need to add the description
            wclObex.AddDescription(Description, ref Buffer, ref Pos);

            // Set before Write so a response that arrives at once is routed to ProcessConnect; it
            // is reset if the write fails.
            FRequest = wclObex.wcl_OBEX_OPCODE_CONNECT;

            // send the data buffer
            int Result = Write(Buffer);
            // check for writing error
            if (Result != wclErrors.WCL_E_SUCCESS)
                FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;

            return Result;
        }

        /// <summary>
        /// Get. The stream is truncated and rewound to receive the object, so it must allow
        /// SetLength and seeking. An empty name is left out. The MIME header adds 1 byte per
        /// character plus 4.
        /// </summary>
        protected int Get(string Name, string Mime, System.IO.Stream Stream)
        {
            // check if we are connected
            if (!FConnected)
                return wclConnectionErrors.WCL_E_OBEX_NOT_CONNECTED;

            // check if we could send a request
            if (FRequest != wclObex.wcl_OBEX_OPCODE_RESERVED)
                return wclConnectionErrors.WCL_E_OBEX_OPERATION_IN_PROGRESS;

            // check if there is idiot stream
            if (Stream == null)
                return wclErrors.WCL_E_INVALID_ARGUMENT;

            // init send operation request
            FRequest = wclObex.wcl_OBEX_OPCODE_GET;

            // init file stream
            FStream = Stream;
            FStream.SetLength(0);
            FStream.Position = 0;

            // clear current file description and size
            FDescription = "";
            FSize = 0;

            // calculate the packet length
            ushort Len = 3;
            // check if we need to add the file name
            if (Name != "")
                Len = (ushort)(Len + (Name.Length * 2) + 5);
            // check if we need to add the mime type
            if (Mime != "")
                Len = (ushort)(Len + Mime.Length + 4);
            // check if we need to add the connection id
            if (FConnectionId != 0)
                Len += 5;

            // create the packet buffer
            byte[] Buffer = new byte[Len];

            // add the packet id
            wclObex.AddPacketId((byte)(wclObex.wcl_OBEX_OPCODE_GET | 128), Len, ref Buffer);

            ushort Pos = 3;
            // check if we need to add the connection id
            wclObex.AddConnectionId(FConnectionId, ref Buffer, ref Pos);
            // check if we need to add the file name
            wclObex.AddName(Name, ref Buffer, ref Pos);
            // check if we need to add the mime type
            wclObex.AddMime(Mime, ref Buffer, ref Pos);

            // send the packet
            int Result = Write(Buffer);
            // check for writing error
            if (Result != wclErrors.WCL_E_SUCCESS)
            {
                FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
                FStream = null;
            }

            return Result;
        }

        /// <summary>
        /// Put. The first packet carries only metadata (Length, Name, Type, Description,
        /// application parameters) and no body. Body chunks are sent in answer to CONTINUE. A null
        /// or empty stream produces a single final packet.
        /// </summary>
        protected int Put(string Name, string Mime, string Description, System.IO.Stream Stream, byte[] AppParams)
        {
            // check if we are connected
            if (!FConnected)
                return wclConnectionErrors.WCL_E_OBEX_NOT_CONNECTED;

            // check if we could send a request
            if (FRequest != wclObex.wcl_OBEX_OPCODE_RESERVED)
                return wclConnectionErrors.WCL_E_OBEX_OPERATION_IN_PROGRESS;

            FRequest = wclObex.wcl_OBEX_OPCODE_PUT;
            if (Stream != null)
            {
                FStream = Stream;
                FStream.Position = 0;
            }


            // calculate the packet length
            ushort Len = 3;
            // check if we need to add the file name
            if (Name == "")
                Len += 3;
            else
                Len = (ushort)(Len + (Name.Length * 2) + 5);

            // check if we need to add the mime type
            if (Mime != "")
                Len = (ushort)(Len + Mime.Length + 4);
            // check if we need to add the description
            if (Description != "")
                Len = (ushort)(Len + (Description.Length * 2) + 5);
            // check if we need to add the connection id
            if (FConnectionId != 0)
                Len += 5;
            // check if we need to add the file body
            if (FStream != null)
                if (FStream.Length > 0)
                    Len += 5;
                else
                    Len += 3;

            // check application parameters
            if ((AppParams != null) && (AppParams.Length > 0))
                Len = (ushort)(Len + AppParams.Length + 3);

            // create the packet buffer
            byte[] Buffer = new byte[Len];

            // add the packet id
            wclObex.AddPacketId(wclObex.wcl_OBEX_OPCODE_PUT, Len, ref Buffer);
            // check for no data send as only information
            if ((FStream == null) || ((FStream != null) && (FStream.Length == 0)))
                Buffer[0] = (byte)(Buffer[0] | 128);

            ushort Pos = 3;

            // check if we need to add the connection id
            wclObex.AddConnectionId(FConnectionId, ref Buffer, ref Pos);

            // check if we need to add the file body length
            if ((FStream != null) && (FStream.Length > 0))
                wclObex.AddLength((uint)FStream.Length, ref Buffer, ref Pos);

            // check if we need to add the file name
            if (Name == "")
            {
                // when ZERO length name is needed
                Buffer[Pos] = wclObex.wcl_OBEX_HEADER_NAME;
                Buffer[Pos + 1] = 0;
                Buffer[Pos + 2] = 3;
                Pos += 3;
            }
            else
                wclObex.AddName(Name, ref Buffer, ref Pos);

            // check if we need to add the mime type
            wclObex.AddMime(Mime, ref Buffer, ref Pos);
            // check if we need to add the description
            wclObex.AddDescription(Description, ref Buffer, ref Pos);


            ushort AppLen;
            if (AppParams == null)
                AppLen = 0;
            else
                AppLen = (ushort)AppParams.Length;
            // check for adding application parameters if any
            if (AppLen > 0)
            {
                // Application Parameters header: id, a 2-byte length that includes these 3 bytes,
                // then the raw bytes.
                Buffer[Pos] = wclObex.wcl_OBEX_HEADER_APPPARAM;
                Buffer[Pos + 1] = wclHelpers.HiByte((ushort)(AppLen + 3));
                Buffer[Pos + 2] = wclHelpers.LoByte((ushort)(AppLen + 3));
                Pos += 3;
                System.Array.Copy(AppParams, 0, Buffer, Pos, AppLen);

                Pos += AppLen;
            }

            // check if we have info ONLY
            if ((FStream != null) && (FStream.Length == 0))
            {
                // add the last request indicator without any send data
                Buffer[Pos] = wclObex.wcl_OBEX_HEADER_END_BODY;
                Buffer[Pos + 1] = 0;
                Buffer[Pos + 2] = 3;
            }

            // send the first packet
            int Result = Write(Buffer);
            // check for writing error
            if (Result != wclErrors.WCL_E_SUCCESS)
            {
                FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;
                FStream = null;
            }

            return Result;
        }

        /// <summary>
        /// SetPath. ".." sets the level-up flag and sends no Name header; an empty Dir sends
        /// neither a name nor the flag. Both refuse Create. Without Create the NO_CREATION flag is
        /// set. The fixed part is 5 bytes: opcode, length, flags and constants.
        /// </summary>
        protected int SetPath(string Dir, bool Create)
        {
            // check if we are connected
            if (!FConnected)
                return wclConnectionErrors.WCL_E_OBEX_NOT_CONNECTED;

            // check if we could send a request
            if (FRequest != wclObex.wcl_OBEX_OPCODE_RESERVED)
                return wclConnectionErrors.WCL_E_OBEX_OPERATION_IN_PROGRESS;

            // request for moving up should not create
            // and name should not to be empty
            if ((Dir == "..") || (Dir == ""))
            {
                if (Create)
                    return wclErrors.WCL_E_INVALID_ARGUMENT;
            }

            // calculate the packet length
            byte Flags = 0;

            // check if we need to create dir info or set the path
            if (!Create)
                Flags |= wclObex.wcl_OBEX_SETPATH_FLAGS_NO_CREATION;
            // check if we need to move one level up
            if (Dir == "..")
                Flags |= wclObex.wcl_OBEX_SETPATH_FLAGS_LEVEL_UP;

            ushort Len = 5;
            // check if we need to add the connection id
            if (FConnectionId != 0)
                Len += 5;
            // add the directory name length and header
            if ((Dir != "") && (Dir != ".."))
                Len = (ushort)(Len + (Dir.Length * 2) + 5);

            // create the packet
            byte[] Buffer = new byte[Len];

            // add the packet id
            wclObex.AddPacketId(wclObex.wcl_OBEX_OPCODE_SETPATH, Len, ref Buffer);
            Buffer[3] = Flags;
            Buffer[4] = 0;

            // Len is reused here as the write position.
            Len = 5;
            // check if we need to add the connection id
            wclObex.AddConnectionId(FConnectionId, ref Buffer, ref Len);

            // add the directory name len and data if any
            if ((Dir != "") && (Dir != ".."))
                wclObex.AddName(Dir, ref Buffer, ref Len);

            // save the operation request
            FRequest = wclObex.wcl_OBEX_OPCODE_SETPATH;

            // send the buffer data
            int Result = Write(Buffer);
            // check for writing error
            if (Result != wclErrors.WCL_E_SUCCESS)
                FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;

            return Result;
        }

        /// <summary>
        /// Synchronized, so incoming chunks are appended and parsed by one thread at a time. Every
        /// completion event is raised from inside this lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected internal override void ProcessData(byte[] Data)
        {
            // get the data length to know if we need to add it to the buffer
            if (Data != null && Data.Length > 0)
            {
                // calculate the buffer size
                uint Len = FBufferSize + (uint)Data.Length;
                // alloc the buffer memory
                byte[] Buf = new byte[Len];

                if (FBuffer != null)
                {
                    // copy the old data to the new buffer
                    System.Array.Copy(FBuffer, Buf, FBufferSize);
                    // free the old memory for sure
                    FBuffer = null;
                }

                // copy the new data to the buffer
                System.Array.Copy(Data, 0, Buf, FBufferSize, Data.Length);

                FBuffer = Buf;
                FBufferSize = Len;
            }

            // validate the received data
            while (FBufferSize >= wclObex.wcl_OPH_PACKET_LENGTH)
            {
                // get the packet length
                UInt16 ResLen = (UInt16)((FBuffer[1] << 8) + FBuffer[2]);

                // a packet can not be shorter than its header
                if (ResLen < wclObex.wcl_OPH_PACKET_LENGTH)
                {
                    FBuffer = null;
                    FBufferSize = 0;
                    break;
                }

                // check what better to process the data and free memory
                if (ResLen > FBufferSize)
                    break;

                // process the response
                ProcessResponse(ref FBuffer);

                // process is done if the processing response aborts the operation
                if ((FBufferSize == 0) && (FBuffer == null))
                    break;

                // Bytes left after this packet are kept as the start of the next one. One received
                // chunk may hold several packets or only part of one.
                uint AddBufLen = FBufferSize - ResLen;
                // check if the client abort the operation doing
                if (AddBufLen == 0)
                {
                    // clear the processed response buffer
                    FBuffer = null;
                    // clear buffer size
                    FBufferSize = 0;
                }
                else
                {
                    byte[] Buffer2 = new byte[AddBufLen];
                    Array.Copy(FBuffer, ResLen, Buffer2, 0, AddBufLen);
                    FBuffer = null;
                    FBuffer = Buffer2;

                    // the last fragment
                    FBufferSize = AddBufLen;
                }
            }
        }

        #region protected methods

        protected virtual void DoConnect(int Error, string Description)
        {
            if (OnConnect != null)
                OnConnect(this, Error, Description);
        }

        protected virtual void DoDisconnect(int Error, string Description)
        {
            if (OnDisconnect != null)
                OnDisconnect(this, Error, Description);
        }

        protected virtual void DoGetComplete(int Error, string Description, System.IO.Stream Stream)
        {

        }

        protected virtual void DoProgress(uint Size, uint Position)
        {
            if (OnProgress != null)
                OnProgress(this, Size, Position);
        }

        protected virtual void DoPutComplete(int Error, string Description, System.IO.Stream Stream)
        {

        }

        protected virtual void DoSetPathComplete(int Error, string Description)
        {

        }

        /// <summary>
        /// Any pending operation ends with TERMINATED_BY_DISCONNECT. A pending Disconnect is
        /// reported as success. In every other connected case OnDisconnect follows with
        /// DISCONNECTED. A Connect still awaiting its reply gets its own error.
        /// </summary>
        protected override void Free()
        {
            // client was connected?
            if (FConnected)
            {
                bool Descon = false;
                // check for other requesting
                switch (FRequest)
                {
                    case wclObex.wcl_OBEX_OPCODE_DISCONNECT:
                        DoDisconnect(wclErrors.WCL_E_SUCCESS, "");
                        Descon = true;
                        break;
                    case wclObex.wcl_OBEX_OPCODE_PUT:
                        DoPutComplete(wclConnectionErrors.WCL_E_OBEX_OPERATION_TERMINATED_BY_DISCONNECT, "", FStream);
                        break;
                    case wclObex.wcl_OBEX_OPCODE_GET:
                        DoGetComplete(wclConnectionErrors.WCL_E_OBEX_OPERATION_TERMINATED_BY_DISCONNECT, FDescription, FStream);
                        break;
                    case wclObex.wcl_OBEX_OPCODE_SETPATH:
                        DoSetPathComplete(wclConnectionErrors.WCL_E_OBEX_OPERATION_TERMINATED_BY_DISCONNECT, "");
                        break;
                }
                if (!Descon)
                    DoDisconnect(wclConnectionErrors.WCL_E_OBEX_DISCONNECTED, "");
            }
            else
                if (FRequest == wclObex.wcl_OBEX_OPCODE_CONNECT)
                    DoConnect(wclConnectionErrors.WCL_E_OBEX_OPERATION_TERMINATED_BY_DISCONNECT, "");

            // clear the class info
            InitParameters();

            base.Free();
        }

        #endregion

        #region constructor and destructor

        public wclCustomObexClient(wclClientDataConnection Connection)
            : base(Connection)
        {
            // set the class info
            FBuffer = null;
            InitParameters();

            OnConnect = null;
            OnDisconnect = null;
            OnProgress = null;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Abort sends nothing itself. It sets a flag that the next CONTINUE response of a Get or
        /// Put acts on, and only one abort can be pending.
        /// </summary>
        public int Abort(string Description)
        {
            // check if the client is connected
            if (!FConnected)
                return wclConnectionErrors.WCL_E_OBEX_NOT_CONNECTED;

            // check for operation
            if ((FRequest != wclObex.wcl_OBEX_OPCODE_GET) && (FRequest != wclObex.wcl_OBEX_OPCODE_PUT))
                return wclConnectionErrors.WCL_E_OBEX_INVALID_OPERATION_SEQUENCE;

            // check if we already abort operation
            if (FAbort)
                return wclConnectionErrors.WCL_E_OBEX_OPERATION_IN_PROGRESS;

            FAbort = true;
            FAbortDescription = Description;

            return wclErrors.WCL_E_SUCCESS;
        }

        public int Disconnect(string Description)
        {
            // check if we are connected
            if (!FConnected)
                return wclConnectionErrors.WCL_E_OBEX_NOT_CONNECTED;

            // check if we could send a request now
            if (FRequest != wclObex.wcl_OBEX_OPCODE_RESERVED)
                return wclConnectionErrors.WCL_E_OBEX_OPERATION_IN_PROGRESS;

            // calculate the packet length
            ushort Len = 3;
            // check if we need to add the connection id
            if (FConnectionId != 0)
                Len += 5;

            if (Description != "")
                Len = (ushort)(Len + (Description.Length * 2) + 5);

            // create the packet buffer
            byte[] Buffer = new byte[Len];

            // add the packet id
            wclObex.AddPacketId(wclObex.wcl_OBEX_OPCODE_DISCONNECT, Len, ref Buffer);

            ushort Pos = 3;
            // check if we need to add the connection id
            wclObex.AddConnectionId(FConnectionId, ref Buffer, ref Pos);

            // check if we need to add the description
            wclObex.AddDescription(Description, ref Buffer, ref Pos);

            FRequest = wclObex.wcl_OBEX_OPCODE_DISCONNECT;

            // send the packet
            int Result = Write(Buffer);
            // check for writing error
            if (Result != wclErrors.WCL_E_SUCCESS)
                FRequest = wclObex.wcl_OBEX_OPCODE_RESERVED;

            return Result;
        }

        #endregion

        #region public properties

        /// <summary>
        /// True only between a successful Connect response and a successful Disconnect response or
        /// Free.
        /// </summary>
        public bool Connected
        {
            get
            {
                return FConnected;
            }
        }

        #endregion

        #region public events

        public event wclObexOperationResultEvent OnConnect;
        public event wclObexOperationResultEvent OnDisconnect;
        public event wclObexOperationProgressEvent OnProgress;

        #endregion
    }
}
