/*
 * Tests the OBEX Object Push client over a TCP link. WithDevice starts a server whose OnConnect
 * attaches either a wclObexDevice that shares an object list with the test or a custom device, and
 * then hands a connected wclTestObexClient to the test body. wclResults records the error of each
 * completion event under a key so the body can wait for it. The tests cover push and pull, calls
 * refused in the wrong state, abort, a response split across reads, and SETPATH. A last test
 * checks how response codes map to error values without any link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using wclCommunication;
using wclStubs;
using Xunit;
using static wclTests.wclTestHelpers;

namespace wclTests
{
    public class wclObexTests
    {
        /// <summary>
        /// Short names for the error codes that several asserts below compare against.
        /// </summary>
        private const int NOT_CONNECTED = wclConnectionErrors.WCL_E_OBEX_NOT_CONNECTED;
        private const int IN_PROGRESS = wclConnectionErrors.WCL_E_OBEX_OPERATION_IN_PROGRESS;
        private const int BY_USER = wclConnectionErrors.WCL_E_OBEX_OPERATION_TERMINATED_BY_USER;

        /// <summary>
        /// An Object Push client that also browses folders and counts the reads it is handed.
        /// </summary>
        private class wclTestObexClient : wclObexOppClient
        {
            public int Reads;
            /// <summary>
            /// -1 means no SETPATH result has arrived yet. ChangeFolder resets it so a test can
            /// pump until DoSetPathComplete stores a real code.
            /// </summary>
            public int SetPathResult = -1;
            public string SetPathDescription;

            public wclTestObexClient(wclClientDataConnection Connection) : base(Connection) { }

            /// <summary>
            /// Resets the result before sending. If SetPath refuses the call, the field stays at -1
            /// and only the return value carries the error.
            /// </summary>
            public int ChangeFolder(string Dir, bool Create)
            {
                SetPathResult = -1;
                return SetPath(Dir, Create);
            }

            protected override void DoSetPathComplete(int Error, string Description)
            {
                SetPathDescription = Description;
                SetPathResult = Error;
            }

            /// <summary>
            /// Counts each piece of data the link hands over before the base class parses it. The
            /// split-response test relies on this count.
            /// </summary>
            protected override void ProcessData(byte[] Data)
            {
                Reads++;
                base.ProcessData(Data);
            }
        }

        /// <summary>
        /// A device that answers CONNECT with its response cut in two writes, and SETPATH with a
        /// description.
        /// </summary>
        private class wclSlowDevice : wclCustomServerClientDataProcessor
        {
            public wclSlowDevice(wclServerClientDataConnection Connection) : base(Connection) { }

            /// <summary>
            /// Answers SETPATH with a 30-byte response that AddPacketId fills with code 0xA0 and
            /// length 30, after which AddDescription writes the text from position 3 onwards. Any
            /// other request gets the fixed 12-byte CONNECT answer.
            /// </summary>
            protected override void ProcessData(byte[] Data)
            {
                if (Data[0] == wclObex.wcl_OBEX_OPCODE_SETPATH)
                {
                    byte[] Answer = new byte[30];
                    ushort Pos = 3;
                    wclObex.AddPacketId(0xA0, 30, ref Answer);
                    wclObex.AddDescription("Now in docs", ref Answer, ref Pos);
                    Write(Answer);
                    return;
                }
                byte[] Res = new byte[] { 0xA0, 0, 12, 0x10, 0, 0x01, 0x00, 0xCB, 0, 0, 0, 7 };
                // The answer is sent as 4 bytes and then the remaining 8, with a pause between
                // them, so the client receives it in at least two reads and has to join them.
                Write(new byte[] { Res[0], Res[1], Res[2], Res[3] });
                Thread.Sleep(200);
                Write(new byte[] { Res[4], Res[5], Res[6], Res[7], Res[8], Res[9], Res[10], Res[11] });
            }
        }

        private class wclResults
        {
            /// <summary>
            /// Error code of the latest completion event, keyed by the name that Wait takes.
            /// </summary>
            public Dictionary<string, int> Errors = new Dictionary<string, int>();
            public int Progress;
            /// <summary>
            /// The stream passed to the latest OnGetComplete, so a test can check which stream was
            /// filled.
            /// </summary>
            public Stream Got;

            public wclResults(wclObexOppClient Client)
            {
                Client.OnConnect += (Sender, Error, Description) => Errors["connect"] = Error;
                Client.OnDisconnect += (Sender, Error, Description) => Errors["disconnect"] = Error;
                Client.OnPutComplete += (Sender, Error, Description, Stream) => Errors["put"] = Error;
                Client.OnGetComplete += (Sender, Error, Description, Stream) =>
                {
                    Errors["get"] = Error;
                    Got = Stream;
                };
                Client.OnProgress += (Sender, Size, Position) => Progress++;
            }

            /// <summary>
            /// Pumps until the named event has been recorded, then removes the entry so the same
            /// event can be awaited again for the next request.
            /// </summary>
            public int Wait(string Event)
            {
                Assert.True(Pump(() => Errors.ContainsKey(Event)), Event + " did not come");
                int Error = Errors[Event];
                Errors.Remove(Event);
                return Error;
            }
        }

        /// <summary>
        /// Seeds Random with the size, so equal sizes give the same bytes from run to run.
        /// </summary>
        private static byte[] Data(int Size)
        {
            byte[] Data = new byte[Size];
            new Random(Size).NextBytes(Data);
            return Data;
        }

        /// <summary>
        /// Runs Body with an Object Push client over the stand-in link to the stand-in device,
        /// which holds its owner's vCard. Device makes a custom device instead.
        /// </summary>
        private static void WithDevice(Action<wclTestObexClient, wclResults, List<wclObexObject>> Body,
            Func<wclServerClientDataConnection, object> Device = null)
        {
            OnOwnThread(() =>
            {
                List<wclObexObject> Objects = new List<wclObexObject>();
                wclObexObject Card = new wclObexObject();
                Card.Name = "owner.vcf";
                Card.Type = "text/x-vcard";
                // The card's note is padded with 700 characters, making the object longer than a
                // few bytes.
                Card.Data = Encoding.ASCII.GetBytes("BEGIN:VCARD\r\nVERSION:2.1\r\nN:Doe;Jane\r\nNOTE:" + new string('n', 700) + "\r\nEND:VCARD\r\n");
                Objects.Add(Card);

                wclTcpServer Server = new wclTcpServer();
                // A device is attached to each accepted connection. The default wclObexDevice
                // holds the same Objects list the body receives, so objects it stores can be
                // checked directly; whatever the Device function returns is discarded.
                Server.OnConnect += (Sender, Client, Error) =>
                {
                    if (Device != null)
                        Device((wclServerClientDataConnection)Client);
                    else
                        new wclObexDevice((wclServerClientDataConnection)Client, Objects);
                };
                Assert.Equal(0, Server.Listen());

                wclTcpClient Link = new wclTcpClient();
                Link.Port = Server.Port;
                // The OBEX client is constructed on the link before Connect, so the link's data
                // goes to it from the start.
                wclTestObexClient Obex = new wclTestObexClient(Link);
                wclResults Results = new wclResults(Obex);
                Assert.Equal(0, Link.Connect());
                Assert.True(Pump(() => Link.State == wclCommunication.wclClientState.csConnected && Server.ClientsCount == 1));
                // The finally block disconnects and closes even when an assert in Body throws.
                try
                {
                    Body(Obex, Results, Objects);
                }
                finally
                {
                    Link.Disconnect();
                    Server.Close();
                }
            });
        }

        [Fact]
        public void ObjectsArePushedAndPulled()
        {
            WithDevice((Obex, Results, Objects) =>
            {
                Assert.Equal(0, Obex.Connect());
                Assert.Equal(0, Results.Wait("connect"));
                Assert.True(Obex.Connected);

                byte[] File = Data(3000);
                // Put returns 0 once the request is accepted; the result comes through
                // OnPutComplete. 3000 bytes raise more than one progress event, and the device
                // appends the object after the vCard.
                Assert.Equal(0, Obex.Put("photo.bin", "a photo", new MemoryStream(File)));
                Assert.Equal(0, Results.Wait("put"));
                Assert.True(Results.Progress > 1);
                Assert.Equal(2, Objects.Count);
                Assert.Equal("photo.bin", Objects[1].Name);
                Assert.Equal(File, Objects[1].Data);

                MemoryStream Card = new MemoryStream();
                Assert.Equal(0, Obex.Get("text/x-vcard", Card));
                Assert.Equal(0, Results.Wait("get"));
                // OnGetComplete hands back the caller's own stream, filled with the data of the
                // object matching the type.
                Assert.Same(Card, Results.Got);
                Assert.Equal(Objects[0].Data, Card.ToArray());

                // An unknown type is accepted by Get and fails only in the completion event, with
                // WCL_E_OBEX_NOT_FOUND.
                Assert.Equal(0, Obex.Get("image/png", new MemoryStream()));
                Assert.Equal(wclConnectionErrors.WCL_E_OBEX_NOT_FOUND, Results.Wait("get"));

                Assert.Equal(0, Obex.Disconnect("bye"));
                Assert.Equal(0, Results.Wait("disconnect"));
                Assert.False(Obex.Connected);

                // disposed, the client leaves the link, whose data reaches OnData again
                wclClientDataConnection Link = Obex.Connection;
                byte[] Answer = null;
                Link.OnData += (Sender, Received) => Answer = Received;
                Obex.Dispose();
                // Disposing the client detaches it from the link, so Processor becomes null.
                Assert.Null(Link.Processor);
                uint Written;
                // With no processor attached, these raw bytes go straight onto the link and the
                // device's answer arrives through OnData; only its first byte is checked.
                Assert.Equal(0, Link.Write(new byte[] { 0x80, 0, 7, 0x10, 0, 0, 255 }, out Written));
                Assert.True(Pump(() => Answer != null));
                Assert.Equal(0xA0, Answer[0]);
            });
        }

        [Fact]
        public void RequestsAreRefusedOutOfTurn()
        {
            WithDevice((Obex, Results, Objects) =>
            {
                MemoryStream Stream = new MemoryStream(Data(10));
                // Before the OBEX session is connected, every request is refused at once with
                // NOT_CONNECTED.
                Assert.Equal(NOT_CONNECTED, Obex.Put("a.bin", "", Stream));
                Assert.Equal(NOT_CONNECTED, Obex.Get("text/x-vcard", Stream));
                Assert.Equal(NOT_CONNECTED, Obex.Abort(""));
                Assert.Equal(NOT_CONNECTED, Obex.Disconnect(""));

                Assert.Equal(0, Obex.Connect());
                // A second Connect while the first is pending gets IN_PROGRESS, and once connected
                // it gets WCL_E_OBEX_CONNECTED.
                Assert.Equal(IN_PROGRESS, Obex.Connect());
                Assert.Equal(0, Results.Wait("connect"));
                Assert.Equal(wclConnectionErrors.WCL_E_OBEX_CONNECTED, Obex.Connect());

                // An empty name or a null stream makes Put fail with 0x10000 before anything is
                // sent.
                Assert.Equal(0x10000, Obex.Put("", "", Stream));
                Assert.Equal(0x10000, Obex.Put("a.bin", "", null));
                // Abort with no transfer running is refused as out of sequence rather than as in
                // progress.
                Assert.Equal(wclConnectionErrors.WCL_E_OBEX_INVALID_OPERATION_SEQUENCE, Obex.Abort(""));

                Assert.Equal(0, Obex.Put("a.bin", "", Stream));
                // While a Put runs, Get and Disconnect are refused with IN_PROGRESS.
                Assert.Equal(IN_PROGRESS, Obex.Get("text/x-vcard", new MemoryStream()));
                Assert.Equal(IN_PROGRESS, Obex.Disconnect(""));
                Assert.Equal(0, Results.Wait("put"));
            });
        }

        [Fact]
        public void AbortEndsATransfer()
        {
            WithDevice((Obex, Results, Objects) =>
            {
                Assert.Equal(0, Obex.Connect());
                Assert.Equal(0, Results.Wait("connect"));

                Assert.Equal(0, Obex.Put("big.bin", "", new MemoryStream(Data(5000))));
                // The first Abort is accepted, and a second one while it is pending gets
                // IN_PROGRESS. The put then ends with BY_USER, and the device stores nothing, so
                // Objects still holds only the card.
                Assert.Equal(0, Obex.Abort("stop"));
                Assert.Equal(IN_PROGRESS, Obex.Abort("again"));
                Assert.Equal(BY_USER, Results.Wait("put"));
                Assert.Single(Objects);

                Assert.Equal(0, Obex.Get("text/x-vcard", new MemoryStream()));
                Assert.Equal(0, Obex.Abort(""));
                Assert.Equal(BY_USER, Results.Wait("get"));

                // the client is free for the next request
                Assert.Equal(0, Obex.Get("text/x-vcard", new MemoryStream()));
                Assert.Equal(0, Results.Wait("get"));
                // A full Get after the aborted one shows that the abort left no state behind: the
                // received length equals the card's length.
                Assert.Equal(Objects[0].Data.Length, Results.Got.Length);

                // an abort asked for as the final response comes in ends with that transfer
                int Late = -1;
                // Aborts once, from the progress event in which a 10-byte put reaches its end.
                // Late guards against repeats, and the size test skips other transfers.
                Obex.OnProgress += (Sender, Size, Position) =>
                {
                    if (Late == -1 && Size == 10 && Position == Size)
                        Late = Obex.Abort("late");
                };
                Assert.Equal(0, Obex.Put("small.bin", "", new MemoryStream(Data(10))));
                Assert.Equal(0, Results.Wait("put"));
                // The late Abort itself returns 0, but the put still finishes with 0, and both
                // small objects are stored: Objects grows to 3.
                Assert.Equal(0, Late);
                Assert.Equal(0, Obex.Put("next.bin", "", new MemoryStream(Data(10))));
                Assert.Equal(0, Results.Wait("put"));
                Assert.Equal(3, Objects.Count);
            });
        }

        [Fact]
        public void ResponseSplitAcrossReadsIsReassembled()
        {
            WithDevice((Obex, Results, Objects) =>
            {
                Assert.Equal(0, Obex.Connect());
                Assert.Equal(0, Results.Wait("connect"));
                // At least two reads were needed to reassemble the split CONNECT response before
                // the session counted as connected.
                Assert.True(Obex.Reads >= 2);
                Assert.True(Obex.Connected);

                Assert.Equal(0, Obex.ChangeFolder("docs", false));
                Assert.True(Pump(() => Obex.SetPathResult != -1));
                Assert.Equal(0, Obex.SetPathResult);
                // The description written by the custom device reaches DoSetPathComplete intact.
                Assert.Equal("Now in docs", Obex.SetPathDescription);
            }, (Connection) => new wclSlowDevice(Connection));
        }

        [Fact]
        public void SetPathCompletesThroughItsEvent()
        {
            WithDevice((Obex, Results, Objects) =>
            {
                // ChangeFolder returns the refusal directly, so SetPathResult stays at -1.
                Assert.Equal(NOT_CONNECTED, Obex.ChangeFolder("inbox", false));
                Assert.Equal(0, Obex.Connect());
                Assert.Equal(0, Results.Wait("connect"));

                // The name ".." together with create is refused with 0x10000 without sending a
                // request.
                Assert.Equal(0x10000, Obex.ChangeFolder("..", true));
                // The default device creates and enters inbox, then ".." returns to the top
                // folder. A further ".." is accepted by the call but fails in DoSetPathComplete
                // with WCL_E_OBEX_NOT_FOUND.
                Assert.Equal(0, Obex.ChangeFolder("inbox", true));
                Assert.True(Pump(() => Obex.SetPathResult != -1));
                Assert.Equal(0, Obex.SetPathResult);
                Assert.Equal(0, Obex.ChangeFolder("..", false));
                Assert.True(Pump(() => Obex.SetPathResult != -1));
                Assert.Equal(0, Obex.SetPathResult);
                Assert.Equal(0, Obex.ChangeFolder("..", false));
                Assert.True(Pump(() => Obex.SetPathResult != -1));
                Assert.Equal(wclConnectionErrors.WCL_E_OBEX_NOT_FOUND, Obex.SetPathResult);
            });
        }

        [Fact]
        public void ResponseCodesDecodeInOrder()
        {
            // Only 0x20 maps to success. Every other listed code maps to its own error value.
            Assert.Equal(0, wclObex.DecodeError(0x20));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_CONTINUE, wclObex.DecodeError(0x10));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_CREATED, wclObex.DecodeError(0x21));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_PARTIAL_CONTENT, wclObex.DecodeError(0x26));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_MULTIPLE_CHOICES, wclObex.DecodeError(0x30));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_BAD_REQUEST, wclObex.DecodeError(0x40));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_UNSUPPORTED_MEDIA_TYPE, wclObex.DecodeError(0x4F));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_INTERNAL, wclObex.DecodeError(0x50));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_HTTP_VERSION_NOT_SUPPORTED, wclObex.DecodeError(0x55));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_DATABASE_FULL, wclObex.DecodeError(0x60));
            Assert.Equal(wclConnectionErrors.WCL_E_OBEX_DATABASE_LOCKED, wclObex.DecodeError(0x61));
            // Codes that fall outside the mapped ones, such as 0x27 just after 0x26 and 0x62 just
            // after 0x61, map to WCL_E_OBEX_UNEXPECTED.
            foreach (byte Code in new byte[] { 0x00, 0x27, 0x36, 0x56, 0x62 })
                Assert.Equal(wclConnectionErrors.WCL_E_OBEX_UNEXPECTED, wclObex.DecodeError(Code));
        }
    }
}
