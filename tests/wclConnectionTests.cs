/*
 * Exercises the TCP link classes end to end. A wclTcpServer listens, wclTcpClient instances
 * connect to its Port, and every test runs inside OnOwnThread and waits on asynchronous events
 * with Pump. The first test takes one client through calls refused before connecting, data both
 * ways, buffer sizing, a local disconnect, a close by the server and a connect with no listener.
 * The second checks that the server tracks several clients by index and orders its events while
 * closing. The third attaches data processors at both ends through a client that writes three
 * bytes at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using wclCommunication;
using wclStubs;
using Xunit;
using static wclTests.wclTestHelpers;

namespace wclTests
{
    public class wclConnectionTests
    {
        /// <summary>
        /// Turns test strings into ASCII bytes for writes; Text below does the reverse for received
        /// data, so both ends compare plain strings.
        /// </summary>
        private static byte[] Bytes(string Text)
        {
            return Encoding.ASCII.GetBytes(Text);
        }

        private static string Text(byte[] Data)
        {
            return Encoding.ASCII.GetString(Data);
        }

        /// <summary>
        /// A client of the link that takes at most three bytes per write.
        /// </summary>
        private class wclPartialClient : wclTcpClient
        {
            /// <summary>
            /// Counts calls to HalWrite, so a test can see how many pieces one Write was split
            /// into.
            /// </summary>
            public int Writes;

            /// <summary>
            /// Passes at most the first three bytes on and reports through Written what the base
            /// wrote, so the caller sees short writes. For the 10 bytes "abcdefghij", four calls
            /// occur: 3, 3, 3 and 1 byte.
            /// </summary>
            protected override int HalWrite(byte[] Data, out uint Written)
            {
                Writes++;
                byte[] Part = new byte[Math.Min(3, Data.Length)];
                Array.Copy(Data, Part, Part.Length);
                return base.HalWrite(Part, out Written);
            }
        }

        /// <summary>
        /// Collects everything that reaches the client through its processor. While it is attached,
        /// the client's own OnData handler gets nothing, as the third test checks.
        /// </summary>
        private class wclClientProcessor : wclCustomClientDataProcessor
        {
            public string Received = "";

            public wclClientProcessor(wclClientDataConnection Connection) : base(Connection) { }

            protected override void ProcessData(byte[] Data)
            {
                Received += Text(Data);
            }

            /// <summary>
            /// Exposes the protected Write so the test can send strings through the processor; it
            /// returns the link's result code.
            /// </summary>
            public int Send(string Data)
            {
                return Write(Bytes(Data));
            }
        }

        /// <summary>
        /// Server-side counterpart of wclClientProcessor, attached to one accepted connection.
        /// </summary>
        private class wclServerProcessor : wclCustomServerClientDataProcessor
        {
            public string Received = "";

            public wclServerProcessor(wclServerClientDataConnection Connection) : base(Connection) { }

            protected override void ProcessData(byte[] Data)
            {
                Received += Text(Data);
            }

            public int Send(string Data)
            {
                return Write(Bytes(Data));
            }
        }

        [Fact]
        public void ClientExchangesDataOverTheLink()
        {
            OnOwnThread(() =>
            {
                wclTcpServer Server = new wclTcpServer();
                string ServerGot = "";
                // Data from every accepted client is appended to a single string; this test has
                // only one client.
                Server.OnData += (Sender, Client, Data) => ServerGot += Text(Data);
                Assert.Equal(0, Server.Listen());

                wclTcpClient Client = new wclTcpClient();
                Client.Port = Server.Port;
                List<int> Connects = new List<int>();
                List<int> Disconnects = new List<int>();
                string ClientGot = "";
                Client.OnConnect += (Sender, Error) => Connects.Add(Error);
                Client.OnDisconnect += (Sender, Reason) => Disconnects.Add(Reason);
                Client.OnData += (Sender, Data) => ClientGot += Text(Data);

                uint Written;
                uint Size;
                // Connect with an argument of 0 is refused with 0x10000, while the argument 2000
                // further down is accepted.
                Assert.Equal(0x10000, Client.Connect(0));
                // Before any connection, Disconnect, Write and the buffer size calls all fail with
                // the same nonzero code and leave the client untouched.
                Assert.Equal(0x30001, Client.Disconnect());
                Assert.Equal(0x30001, Client.Write(Bytes("x"), out Written));
                Assert.Equal(0x30001, Client.GetReadBufferSize(out Size));
                Assert.Equal(0x30001, Client.SetWriteBufferSize(4096));

                Assert.Equal(0, Client.Connect());
                // A second Connect while the first is still pending is refused, and it adds no
                // second OnConnect event, as the count of 1 below shows.
                Assert.Equal(0x30000, Client.Connect());
                // The client's OnConnect and the server's new client count arrive separately, so
                // both are awaited together.
                Assert.True(Pump(() => Connects.Count == 1 && Server.ClientsCount == 1));
                Assert.Equal(0, Connects[0]);
                Assert.Equal(wclClientState.csConnected, Client.State);

                Assert.Equal(0, Client.Write(Bytes("ping"), out Written));
                Assert.Equal(4u, Written);
                Assert.True(Pump(() => ServerGot == "ping"));
                // The server indexes its clients from 0, and the entry has to be cast to the data
                // connection type before it can write.
                Assert.Equal(0, ((wclServerClientDataConnection)Server[0]).Write(Bytes("pong"), out Written));
                Assert.True(Pump(() => ClientGot == "pong"));

                // The size read back only has to be at least the size asked for, because the link
                // may round it up.
                Assert.Equal(0, Client.SetReadBufferSize(16384));
                Assert.Equal(0, Client.GetReadBufferSize(out Size));
                Assert.True(Size >= 16384);
                Assert.Equal(0, Client.SetWriteBufferSize(16384));
                Assert.Equal(0, Client.GetWriteBufferSize(out Size));
                Assert.True(Size >= 16384);

                // OnDisconnect fires inside Disconnect with reason 0, which is why Disconnects can
                // be checked without pumping.
                Assert.Equal(0, Client.Disconnect());
                Assert.Equal(new int[] { 0 }, Disconnects);
                Assert.Equal(wclClientState.csDisconnected, Client.State);
                // The server learns of the departure only later, so its count is awaited.
                Assert.True(Pump(() => Server.ClientsCount == 0));

                // the peer closes the link
                Assert.Equal(0, Client.Connect());
                Assert.True(Pump(() => Connects.Count == 2 && Server.ClientsCount == 1));
                // Closing the server drops the client, whose OnDisconnect then reports
                // WCL_E_CONNECTION_CLOSED.
                Assert.Equal(0, Server.Close());
                Assert.True(Pump(() => Disconnects.Count == 2));
                Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_CLOSED, Disconnects[1]);

                // nobody listens any more
                Assert.Equal(0, Client.Connect(2000));
                Assert.True(Pump(() => Connects.Count == 3));
                Assert.True(wclCommon.wclHelpers.Failed(Connects[2]));
                Assert.Equal(wclClientState.csDisconnected, Client.State);
                Assert.Equal(2, Disconnects.Count);
            });
        }

        [Fact]
        public void ServerServesSeveralClients()
        {
            OnOwnThread(() =>
            {
                wclTcpServer Server = new wclTcpServer();
                List<wclServerClientConnection> Connected = new List<wclServerClientConnection>();
                List<wclServerClientConnection> Left = new List<wclServerClientConnection>();
                List<string> Data = new List<string>();
                bool Listening = false;
                // Stays -1 until OnClosed runs, so the asserts can tell an event that never fired
                // from a reason of 0.
                int Closed = -1;
                int LeftWhenClosed = -1;
                Server.OnListen += (Sender, Args) => Listening = true;
                Server.OnConnect += (Sender, Client, Error) => Connected.Add(Client);
                Server.OnDisconnect += (Sender, Client, Reason) => Left.Add(Client);
                // Each data line is prefixed with the sender's position in Connected, for example
                // "1:one" for the second client.
                Server.OnData += (Sender, Client, Bytes) => Data.Add(Connected.IndexOf(Client) + ":" + Text(Bytes));
                Server.OnClosed += (Sender, Reason) =>
                {
                    Closed = Reason;
                    // Records how many disconnects were already reported when OnClosed runs, which
                    // shows the order of the two events.
                    LeftWhenClosed = Left.Count;
                };

                // Close and Listen are refused when the server is not in the matching state: Close
                // before Listen here, and a second Listen below.
                Assert.Equal(196616, Server.Close());
                Assert.Equal(0, Server.Listen());
                // OnListen fires inside Listen, so the flag is already set without pumping.
                Assert.True(Listening);
                Assert.Equal(wclServerState.ssListening, Server.State);
                Assert.Equal(196608, Server.Listen());

                wclTcpClient[] Clients = new wclTcpClient[3];
                string[] Got = new string[] { "", "", "" };
                for (int i = 0; i < 3; i++)
                {
                    // Copies the loop variable so that each OnData lambda appends to its own entry
                    // in Got.
                    int Index = i;
                    Clients[i] = new wclTcpClient();
                    Clients[i].Port = Server.Port;
                    Clients[i].OnData += (Sender, Bytes) => Got[Index] += Text(Bytes);
                    Assert.Equal(0, Clients[i].Connect());
                    // Clients connect one at a time, so the order of Connected matches the order
                    // of Clients and the indexes in Data refer to the same clients.
                    Assert.True(Pump(() => Connected.Count == Index + 1 && Clients[Index].State == wclClientState.csConnected));
                }
                Assert.Equal(3, Server.ClientsCount);
                // The indexer returns the same object that OnConnect passed, and it returns null
                // for indexes out of range in either direction.
                Assert.Same(Connected[2], Server[2]);
                Assert.Null(Server[3]);
                Assert.Null(Server[-1]);

                uint Written;
                Assert.Equal(0, Clients[1].Write(Bytes("one"), out Written));
                Assert.True(Pump(() => Data.Count == 1));
                Assert.Equal("1:one", Data[0]);
                Assert.Equal(0, ((wclServerClientDataConnection)Connected[0]).Write(Bytes("zero"), out Written));
                Assert.True(Pump(() => Got[0] == "zero"));
                // Data written to one accepted connection reaches only its own client.
                Assert.Equal("", Got[1] + Got[2]);

                // a client leaves
                Assert.Equal(0, Clients[1].Disconnect());
                Assert.True(Pump(() => Left.Count == 1));
                Assert.Same(Connected[1], Left[0]);
                // The departed client is removed from the server's list, so only two remain.
                Assert.Equal(2, Server.ClientsCount);
                // Its server-side connection is already gone, so a further Disconnect on it is
                // refused.
                Assert.Equal(196616, Connected[1].Disconnect());

                // Close reports OnClosed with reason 0 during the call. By then Left holds 3,
                // meaning the two remaining clients' OnDisconnect events ran before OnClosed.
                Assert.Equal(0, Server.Close());
                Assert.Equal(0, Closed);
                Assert.Equal(3, LeftWhenClosed);
                Assert.Equal(0, Server.ClientsCount);
                Assert.Equal(wclServerState.ssClosed, Server.State);
                // The clients see the close only after pumping.
                Assert.True(Pump(() => Clients[0].State == wclClientState.csDisconnected && Clients[2].State == wclClientState.csDisconnected));
            });
        }

        [Fact]
        public void ProcessorsTakeTheDataAndWriteAllOfIt()
        {
            OnOwnThread(() =>
            {
                wclTcpServer Server = new wclTcpServer();
                List<wclServerProcessor> ServerSide = new List<wclServerProcessor>();
                string ServerGot = "";
                // A processor is attached to each accepted connection as soon as OnConnect reports
                // it.
                Server.OnConnect += (Sender, Client, Error) => ServerSide.Add(new wclServerProcessor((wclServerClientDataConnection)Client));
                Server.OnData += (Sender, Client, Data) => ServerGot += Text(Data);
                Assert.Equal(0, Server.Listen());

                wclPartialClient Client = new wclPartialClient();
                Client.Port = Server.Port;
                string ClientGot = "";
                Client.OnData += (Sender, Data) => ClientGot += Text(Data);
                // Constructing a processor attaches it to the connection, as the following assert
                // checks.
                wclClientProcessor Processor = new wclClientProcessor(Client);
                Assert.Same(Processor, Client.Processor);
                Assert.Equal(0, Client.Connect());
                Assert.True(Pump(() => Client.State == wclClientState.csConnected && ServerSide.Count == 1));

                // Send returns 0 only after the base client has looped over the short writes: 10
                // bytes at 3 per HalWrite call take 4 calls.
                Assert.Equal(0, Processor.Send("abcdefghij"));
                Assert.Equal(4, Client.Writes);
                Assert.True(Pump(() => ServerSide[0].Received == "abcdefghij"));
                Assert.Equal(0, ServerSide[0].Send("reply"));
                Assert.True(Pump(() => Processor.Received == "reply"));
                // While the processors are attached, the OnData handlers at both ends receive
                // nothing.
                Assert.Equal("", ServerGot + ClientGot);

                // detached processors write nothing, and the data goes to OnData again
                Processor.Dispose();
                ServerSide[0].Dispose();
                Assert.Null(Client.Processor);
                Assert.Equal(196616, Processor.Send("more"));
                Assert.Equal(196616, ServerSide[0].Send("more"));
                uint Written;
                // Three bytes fit in a single partial write.
                Assert.Equal(0, Client.Write(Bytes("abc"), out Written));
                Assert.True(Pump(() => ServerGot == "abc"));
                Assert.Equal(0, ((wclServerClientDataConnection)Server[0]).Write(Bytes("xyz"), out Written));
                Assert.True(Pump(() => ClientGot == "xyz"));

                Assert.Equal(0, Client.Disconnect());
                Assert.Equal(0, Server.Close());
            });
        }
    }
}
