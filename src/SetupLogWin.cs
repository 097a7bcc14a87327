/*
 * Opens a setup log file and appends UTF-8 text to it. Open tries a custom path, then a fallback
 * path. When not elevated it uses an ordinary FileStream. When elevated it goes through Checked,
 * which opens the file with CreateFileW without following reparse points and passes attributes,
 * link count, owner, DACL and final path to SetupGate for a verdict. If the elevated fallback is
 * rejected, a new file with a random name is created beside it. Reasons collected along the way
 * are written as the first lines of whichever log opens, and Write serialises writers on a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TeltaRio
{
    internal sealed class SetupLogWin : IDisposable
    {
        /// <summary>
        /// Access rights. AppendData alone, with no write-data right, confines WriteFile to the end
        /// of the file. Delete is needed for the delete-on-close disposition used in Checked.
        /// </summary>
        const uint AppendData = 0x00000004;
        const uint ReadAttributes = 0x00000080;
        const uint ReadControl = 0x00020000;
        const uint Delete = 0x00010000;
        const uint Synchronize = 0x00100000;

        const uint ShareRead = 0x00000001;
        const uint ShareWrite = 0x00000002;

        /// <summary>
        /// CreateNew fails if the file exists, OpenAlways opens or creates, and OpenExisting fails
        /// if the path is missing.
        /// </summary>
        const uint CreateNew = 1;
        const uint OpenAlways = 4;
        const uint OpenExisting = 3;

        /// <summary>
        /// OpenReparsePoint opens a link or junction itself rather than its target, and
        /// BackupSemantics is required to obtain a handle to a directory.
        /// </summary>
        const uint OpenReparsePoint = 0x00200000;
        const uint BackupSemantics = 0x02000000;

        const uint AttrNormal = 0x80;
        const uint AttrDirectory = 0x10;
        const uint AttrReparse = 0x400;

        const uint OwnerInfo = 0x1;
        const uint DaclInfo = 0x4;

        /// <summary>
        /// OpenAlways succeeds on an existing file but sets last error 183, which is how Checked
        /// tells an opened file from a created one.
        /// </summary>
        const int ErrorAlreadyExists = 183;

        /// <summary>
        /// With this information class a one-byte flag of 1 marks the file to be deleted when its
        /// last handle closes.
        /// </summary>
        const int FileDispositionInfo = 4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(
            string name, uint access, uint share, IntPtr sa,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandleW(
            SafeFileHandle h, StringBuilder buf, uint len, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetLongPathNameW(string shortPath, StringBuilder buf, uint len);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

        /// <summary>
        /// Field order and types must match the Win32 structure exactly, since it is filled by
        /// marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BY_HANDLE_FILE_INFORMATION
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Written;
            public uint VolumeSerial;
            public uint SizeHigh, SizeLow;
            public uint Links;
            public uint IndexHigh, IndexLow;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetKernelObjectSecurity(
            SafeFileHandle h, uint info, byte[] sd, uint len, out uint needed);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(
            SafeFileHandle h, byte[] buf, int len, out int written, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(
            SafeFileHandle h, int cls, ref byte deleteFile, int size);

        /// <summary>
        /// Exactly one of h and plain is non-null, depending on whether the log came from Checked
        /// or Plain. dirHold is set only for a checked custom path and stays open for the log's
        /// lifetime.
        /// </summary>
        readonly SafeFileHandle h;
        readonly FileStream plain;
        SafeFileHandle dirHold;
        readonly object gate = new object();

        SetupLogWin(SafeFileHandle h, FileStream plain) { this.h = h; this.plain = plain; }

        /// <summary>
        /// Returns null when no candidate opens, and the collected notes are then dropped. Example
        /// for an elevated run with both paths rejected: custom fails the folder check, fallback
        /// fails the file check, and a random name in the fallback's folder is tried with createNew
        /// set.
        /// </summary>
        internal static SetupLogWin Open(string custom, string fallback, bool elevated)
        {
            var notes = new List<string>();
            SetupLogWin win = null;

            if (custom != null)
                win = elevated ? Checked(custom, true, false, notes) : Plain(custom, notes);

            if (win == null && fallback != null)
            {
                if (!elevated)
                    win = Plain(fallback, notes);
                else
                {
                    win = Checked(fallback, false, false, notes);
                    if (win == null)
                    {
                        try
                        {
                            // If the fallback has no directory part, Path.Combine throws, and the
                            // message ends up in notes like any other failure.
                            string alt = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fallback)),
                                                      SetupGate.RandomLogName(DateTime.Now, Guid.NewGuid()));
                            win = Checked(alt, false, true, notes);
                        }
                        catch (Exception e) { notes.Add(e.Message); }
                    }
                }
            }

            if (win != null)
                foreach (string n in notes)
                    win.Write(SetupGate.LogLine(DateTime.Now, Updater.Current, "log: " + n) + "\r\n");
            return win;
        }

        /// <summary>
        /// FileMode.Append creates a missing file and positions at its end; FileShare.Read lets
        /// others read but not write.
        /// </summary>
        static SetupLogWin Plain(string path, List<string> notes)
        {
            try
            {
                return new SetupLogWin(null, new FileStream(path,
                    FileMode.Append, FileAccess.Write, FileShare.Read));
            }
            catch (Exception e) { notes.Add(path + " nejde otevrit: " + e.Message); return null; }
        }

        /// <summary>
        /// Returns the current user's SID string, or null when the identity cannot be read or has
        /// no user SID.
        /// </summary>
        static string SelfSid()
        {
            try { using (var id = WindowsIdentity.GetCurrent()) return id.User?.Value; }
            catch { return null; }
        }

        /// <summary>
        /// GetLongPathNameW expands 8.3 short names. A return of 0 means failure, and a value at or
        /// above the capacity is the size needed, so both cases keep the input.
        /// </summary>
        static string LongPath(string p)
        {
            var sb = new StringBuilder(1024);
            uint n = GetLongPathNameW(p, sb, (uint)sb.Capacity);
            return n > 0 && n < sb.Capacity ? sb.ToString() : p;   // pri chybe puvodni cestu, dopad je v kontrole
        }

        /// <summary>
        /// With flags 0 the result is the normalized path with a DOS drive name; null on failure or
        /// when it does not fit in 1024 characters.
        /// </summary>
        static string FinalPath(SafeFileHandle x)
        {
            var sb = new StringBuilder(1024);
            uint n = GetFinalPathNameByHandleW(x, sb, (uint)sb.Capacity, 0);
            return n > 0 && n < sb.Capacity ? sb.ToString() : null;
        }

        /// <summary>
        /// The first call with a null buffer only reports the required size, so needed of 0 means
        /// the descriptor could not be read. Any ACE that is not a QualifiedAce becomes Other with
        /// a null SID and a mask with all bits set.
        /// </summary>
        static (string owner, List<DataGuard.Ace> dacl) Security(SafeFileHandle x)
        {
            uint needed;
            GetKernelObjectSecurity(x, OwnerInfo | DaclInfo, null, 0, out needed);
            if (needed == 0) return (null, null);
            var blob = new byte[needed];
            if (!GetKernelObjectSecurity(x, OwnerInfo | DaclInfo, blob, needed, out needed))
                return (null, null);
            var sd = new RawSecurityDescriptor(blob, 0);
            if (sd.DiscretionaryAcl == null) return (sd.Owner?.Value, null);
            var list = new List<DataGuard.Ace>();
            foreach (GenericAce a in sd.DiscretionaryAcl)
            {
                if (a is QualifiedAce q)
                    list.Add(new DataGuard.Ace(q.SecurityIdentifier?.Value,
                        q.AceQualifier == AceQualifier.AccessAllowed ? DataGuard.AceKind.Allow :
                        q.AceQualifier == AceQualifier.AccessDenied ? DataGuard.AceKind.Deny : DataGuard.AceKind.Other,
                        (uint)q.AccessMask));
                else list.Add(new DataGuard.Ace(null, DataGuard.AceKind.Other, uint.MaxValue));
            }
            return (sd.Owner?.Value, list);
        }

        // Otevreni jednoho souboru podle pravidel, kontroluje se pred zapisem.
        // checkDir=true pro vlastni cestu (/LOG=), false pro vychozi.
        // createNew pro nahradni soubor s nahodnym jmenem, ktery jeste nesmi existovat.
        static SetupLogWin Checked(string path, bool checkDir, bool createNew, List<string> notes)
        {
            // d and f are set to null once handed to the new object, so finally closes them only
            // on the failure paths.
            SafeFileHandle d = null, f = null;
            try
            {
                string full = Path.GetFullPath(path);
                string dir = Path.GetDirectoryName(full);
                if (dir == null) { notes.Add(full + ": bez slozky"); return null; }
                // The long form of the folder plus the original file name is the path the final
                // path of the handle is expected to match.
                string fullLong = Path.Combine(LongPath(dir), Path.GetFileName(full));
                int err; bool created; string why; BY_HANDLE_FILE_INFORMATION info;
                if (checkDir)
                {
                    // Only read rights are requested, and OpenReparsePoint makes a junction in
                    // place of the folder get inspected itself.
                    d = CreateFileW(dir, ReadAttributes | ReadControl,
                        ShareRead | ShareWrite, IntPtr.Zero, OpenExisting,
                        BackupSemantics | OpenReparsePoint, IntPtr.Zero);
                    if (d.IsInvalid) { notes.Add(dir + ": slozka nejde otevrit (" + Marshal.GetLastWin32Error() + ")"); return null; }
                    BY_HANDLE_FILE_INFORMATION di;
                    if (!GetFileInformationByHandle(d, out di)) { notes.Add(dir + ": nejde cist"); return null; }
                    var dsec = Security(d);
                    string dp = SetupGate.LogDirProblem((di.Attributes & AttrDirectory) != 0,
                        (di.Attributes & AttrReparse) != 0, LongPath(dir), FinalPath(d),
                        dsec.owner, dsec.dacl);
                    if (dp != null) { notes.Add("/LOG= " + full + " se nepouzije: " + dp); return null; }
                }
                // ShareRead keeps other processes from writing or deleting while the log is open.
                f = CreateFileW(full, AppendData | ReadAttributes | ReadControl | Delete | Synchronize,
                    ShareRead, IntPtr.Zero, createNew ? CreateNew : OpenAlways,
                    OpenReparsePoint | AttrNormal, IntPtr.Zero);
                // Last error must be read right after CreateFileW, before any other call can
                // overwrite it.
                err = Marshal.GetLastWin32Error();
                if (f.IsInvalid) { notes.Add(full + " nejde otevrit (" + err + ")"); return null; }
                // Example: OpenAlways on a missing file leaves err not 183, so created is true; on
                // an existing file err is 183 and created is false.
                created = createNew || err != ErrorAlreadyExists;
                if (!GetFileInformationByHandle(f, out info)) why = "nejde cist";
                else why = SetupGate.LogFileProblem((info.Attributes & AttrDirectory) != 0,
                    (info.Attributes & AttrReparse) != 0, info.Links,
                    Security(f).owner, fullLong, FinalPath(f), SelfSid());
                if (why != null)
                {
                    // Only a file this call created is marked for deletion, so an existing
                    // rejected file is left in place.
                    if (created)
                    {
                        byte one = 1;
                        SetFileInformationByHandle(f, FileDispositionInfo, ref one, sizeof(byte));
                    }
                    notes.Add(full + " se nepouzije: " + why); return null;
                }
                // The file handle now belongs to the returned object and is closed by Dispose.
                var win = new SetupLogWin(f, null);
                win.dirHold = d; d = f = null;              // drzeni adresare aby se kontrola netrhala
                return win;
            }
            catch (Exception e) { notes.Add(path + ": " + e.Message); return null; }
            finally { f?.Dispose(); d?.Dispose(); }
        }

        /// <summary>
        /// plain is flushed after every write. On the native handle, WriteFile always lands at the
        /// end because only append rights were requested.
        /// </summary>
        internal void Write(string text)
        {
            lock (gate)
            {
                var enc = new UTF8Encoding(false);
                if (plain != null)
                {
                    // The stream is positioned at the end, so Length 0 means the file is new or
                    // empty.
                    if (plain.Length == 0) plain.Write(new byte[] { 0xEF, 0xBB, 0xBF }, 0, 3);
                    byte[] b = enc.GetBytes(text);
                    plain.Write(b, 0, b.Length);
                    plain.Flush();
                    return;
                }
                // The size is taken from the handle rather than from a cached value, so an empty
                // existing file also gets a BOM.
                byte[] data = enc.GetBytes(text);
                BY_HANDLE_FILE_INFORMATION info;
                // Bom jen u noveho souboru. Jinak by rozbil pokracovani staroho logu.
                if (GetFileInformationByHandle(h, out info) && info.SizeHigh == 0 && info.SizeLow == 0)
                    data = Concat(new byte[] { 0xEF, 0xBB, 0xBF }, data);
                int w;
                WriteFile(h, data, data.Length, out w, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Returns a new array holding a followed by b; neither input is changed.
        /// </summary>
        static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }

        /// <summary>
        /// Null-conditionals are needed because only one of h and plain exists, and dirHold exists
        /// only for a checked custom path.
        /// </summary>
        public void Dispose() { h?.Dispose(); plain?.Dispose(); dirHold?.Dispose(); }
    }
}
