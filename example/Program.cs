// Pushes a file to the stand-in OBEX device over the stand-in link and pulls the device's vCard
// back, as a Windows program would: its receivers synchronise through windows of the main thread,
// which pumps messages until the work is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using wclCommon;
using wclCommunication;
using wclStubs;

namespace wclExample
{
    /// <summary>
    /// Runs the push-then-pull exchange as a chain of event handlers, each starting the next step
    /// only when its own step succeeded.
    /// </summary>
    public static class Program
    {
        private static int Failures = 0;

        /// <summary>
        /// Any failure is counted and ends the message loop in Main. The return value tells the
        /// calling handler whether to start the next step.
        /// </summary>
        private static bool Report(string Step, int Result, string Detail = "")
        {
            Console.WriteLine("{0}: 0x{1:X8}{2}", Step, Result, Detail);
            if (Result != wclErrors.WCL_E_SUCCESS)
            {
                Failures++;
                wclUser32.PostQuitMessage(1);
            }
            return Result == wclErrors.WCL_E_SUCCESS;
        }

        public static int Main(string[] Args)
        {
            if (Args.Length != 1 || !File.Exists(Args[0]))
            {
                Console.WriteLine("usage: example FILE");
                return 2;
            }
            string FileName = Path.GetFileName(Args[0]);
            MemoryStream Content = new MemoryStream(File.ReadAllBytes(Args[0]));

            // the device's store, with its owner's business card
            List<wclObexObject> Objects = new List<wclObexObject>();
            wclObexObject Card = new wclObexObject();
            Card.Name = "owner.vcf";
            Card.Type = "text/x-vcard";
            Card.Data = Encoding.UTF8.GetBytes("BEGIN:VCARD\r\nVERSION:2.1\r\nN:Doe;Jane\r\nTEL;CELL:+1-555-0100\r\nEND:VCARD\r\n");
            Objects.Add(Card);

            wclTcpServer Server = new wclTcpServer();
            // Every accepted client gets a device over the same Objects list, so what a put stores
            // there is visible in OnPutComplete below.
            Server.OnConnect += (Sender, Client, Error) => new wclObexDevice((wclServerClientDataConnection)Client, Objects);
            if (!Report("Listen", Server.Listen()))
                return 1;

            wclTcpClient Link = new wclTcpClient();
            Link.Port = Server.Port;
            wclObexOppClient Obex = new wclObexOppClient(Link);
            MemoryStream Back = new MemoryStream();

            Link.OnConnect += (Sender, Error) =>
            {
                if (Report("Link connect", Error))
                    Report("Connect request", Obex.Connect());
            };
            Obex.OnConnect += (Sender, Error, Description) =>
            {
                if (Report("Connect", Error))
                    Report("Put request", Obex.Put(FileName, "", Content));
            };
            Obex.OnPutComplete += (Sender, Error, Description, Stream) =>
            {
                // The card is always first in the list, so only an object beyond it can be the
                // pushed file. With no such object the count shows 0.
                int Held = Objects.Count > 1 ? Objects[Objects.Count - 1].Data.Length : 0;
                if (Report("Put " + FileName, Error, ", the device holds " + Held + " of " + Content.Length + " bytes"))
                    Report("Get request", Obex.Get("text/x-vcard", Back));
            };
            Obex.OnGetComplete += (Sender, Error, Description, Stream) =>
            {
                if (Report("Get text/x-vcard", Error, ", " + Back.Length + " of " + Card.Data.Length + " bytes came back"))
                    Report("Disconnect request", Obex.Disconnect(""));
            };
            Obex.OnDisconnect += (Sender, Error, Description) =>
            {
                Report("Disconnect", Error);
                // Quits with 0 even after a failed disconnect. The exit code of Main comes from
                // Failures, not from this.
                wclUser32.PostQuitMessage(0);
            };

            if (Report("Link connect request", Link.Connect()))
            {
                wclUser32.MSG Msg;
                // GetMessage gives false on WM_QUIT, which Report posts on a failure and
                // OnDisconnect posts at the end. Until then the receivers' messages are dispatched
                // here.
                while (wclUser32.GetMessage(out Msg, IntPtr.Zero, 0, 0))
                {
                    wclUser32.TranslateMessage(ref Msg);
                    wclUser32.DispatchMessage(ref Msg);
                }
            }

            // Runs whether or not the loop ran, so a failed connect request still closes the link
            // and the server.
            Link.Disconnect();
            Server.Close();
            return Failures == 0 ? 0 : 1;
        }
    }
}
