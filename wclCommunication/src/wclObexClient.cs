/*
 * Declares the callback signatures an OBEX client reports through, covering operation results,
 * object transfers, progress and folder listings. It also declares the file-entry record that a
 * listing returns and that record's permission flags.
 */
using System;
using System.IO;

using wclCommon;

namespace wclCommunication
{
    public delegate void wclObexObjectOperationResultEvent(object Sender, int Error, string Description, Stream Stream);
    public delegate void wclObexOperationResultEvent(object Sender, int Error, string Description);
    public delegate void wclObexOperationProgressEvent(object Sender, uint Size, uint Position);
    public delegate void wclObexFtpDirCompleteEvent(object Sender, int Error, string Description,
        wclObexFileObject[] Dirs);

    /// <summary>
    /// Each member is a distinct bit, so permissions combine: opRead | opWrite is 0x03, and all
    /// three together give 0x07.
    /// </summary>
    [Flags]
    public enum wclObexFilePermission : byte
    {
        opRead      = 0x01,
        opWrite     = 0x02,
        opDelete    = 0x04
    }

    public struct wclObexFileObject
    {
        public bool IsDirectory;
        public string Name;
        public string Description;

        /// <summary>
        /// Unsigned 32-bit, so a size can be at most 4294967295 bytes.
        /// </summary>
        public UInt32 Size;
        public wclObexFilePermission Permissions;

        public DateTime Modified;
        public DateTime Created;
        public DateTime Accessed;
    }
}
