/*
 * Inspects and locks down Windows directories and files. Each entry is opened through a native
 * handle that does not follow reparse points, and its attributes, file id and security descriptor
 * are all read from that one handle before being passed to DataGuard for verdicts. The data
 * directory (owner Administrators, access only for SYSTEM and Administrators) is served by
 * Problem, Check and the Ops adapter handed to DataGuard.Ensure. The program directory also grants
 * read and execute to Users and OWNER RIGHTS and is handled by SecureProgDir, which moves entries
 * that fail its rules into a sibling quarantine directory and locks them there. Readers and
 * writers re-check the open handle and its parent directory before using content.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TeltaRio
{
    internal static class DataDirWin
    {
        /// <summary>
        /// MaxEntries is counted over the whole walk in Collect, because the list is shared, but
        /// per directory in LockProgChildren and LockQuarantine. Depth 0 is the root's own children
        /// and depth 8 is still accepted, so nine nested levels pass.
        /// </summary>
        private const int MaxEntries = 5000, MaxDepth = 8;
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes; ReadChecked returns null for any longer file.
        /// </summary>
        private const long MaxRead = 16 * 1024 * 1024;
        /// <summary>
        /// OwnerInfo and DaclInfo select the parts of a security descriptor to read or write.
        /// ProtectedDacl is added only when writing, so entries inherited from the parent are not
        /// merged into the new DACL.
        /// </summary>
        private const uint OwnerInfo = 0x1, DaclInfo = 0x4, ProtectedDacl = 0x80000000;
        private const uint ReadControl = 0x0002_0000, WriteDac = 0x0004_0000, WriteOwner = 0x0008_0000;
        private const uint ReadAttributes = 0x80, GenericRead = 0x80000000;
        private const uint ShareRead = 1, ShareWrite = 2, ShareDelete = 4;
        /// <summary>
        /// OpenReparsePoint opens a link itself rather than its target, and BackupSemantics is
        /// needed for CreateFileW to return a handle to a directory.
        /// </summary>
        private const uint OpenExisting = 3, OpenReparsePoint = 0x00200000, BackupSemantics = 0x02000000;
        private const uint AttrDirectory = 0x10, AttrReparse = 0x400;
        private const int SeFileObject = 1;

        /// <summary>
        /// Set only by SecureProgDir and reset at the start of each call: the quarantine path when
        /// it still holds entries, and a text with the duration of each phase.
        /// </summary>
        internal static string ProgMoved;
        internal static string ProgTiming;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa,
            uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetKernelObjectSecurity(SafeFileHandle h, uint info,
            byte[] sd, uint len, out uint needed);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint SetSecurityInfo(SafeFileHandle h, int objectType, uint info,
            byte[] owner, byte[] group, byte[] dacl, byte[] sacl);

        /// <summary>
        /// Field order and types follow the native structure that GetFileInformationByHandle fills,
        /// so they must not be reordered.
        /// </summary>
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        /// <summary>
        /// Id joins the volume serial and the 64-bit file index as hex, so it names one object
        /// across separate opens; for example serial 0x1A2B3C4D with index 0x10 gives
        /// 1a2b3c4d-0000000000000010.
        /// </summary>
        private struct Info { internal bool IsDir, Reparse; internal uint Links; internal string Id; }

        private static readonly SecurityIdentifier Sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier Adm = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        private static readonly SecurityIdentifier Usr = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        /// <summary>
        /// An OWNER RIGHTS entry replaces the rights an owner would otherwise get implicitly, so
        /// granting it only read and execute keeps an entry's owner from changing its DACL through
        /// ownership alone.
        /// </summary>
        private static readonly SecurityIdentifier OwnerRights = new SecurityIdentifier("S-1-3-4");

        /// <summary>
        /// Every caller goes through here, so no path is ever followed through a reparse point. By
        /// default other handles may read, write or delete; ReadChecked and LockIfSame narrow this.
        /// </summary>
        private static SafeFileHandle Open(string path, uint access, uint share = ShareRead | ShareWrite | ShareDelete)
        {
            var h = CreateFileW(path, access, share, IntPtr.Zero, OpenExisting, OpenReparsePoint | BackupSemantics, IntPtr.Zero);
            if (h.IsInvalid)
            {
                // The error code is taken before Dispose, which could overwrite the thread's last
                // error; DirState relies on NativeErrorCode being the code from CreateFileW.
                int err = Marshal.GetLastWin32Error();
                h.Dispose();
                throw new Win32Exception(err);
            }
            return h;
        }

        private static Info GetInfo(SafeFileHandle h)
        {
            if (!GetFileInformationByHandle(h, out var info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return new Info
            {
                IsDir = (info.Attributes & AttrDirectory) != 0,
                Reparse = (info.Attributes & AttrReparse) != 0,
                Links = info.Links,
                Id = info.VolumeSerial.ToString("x8") + "-" + info.IndexHigh.ToString("x8")
                     + info.IndexLow.ToString("x8"),
            };
        }

        /// <summary>
        /// Returns the owner SID string and the DACL as DataGuard entries. A null list means the
        /// descriptor has no DACL at all, which is not the same as an empty DACL.
        /// </summary>
        private static (string Owner, List<DataGuard.Ace> Aces) ReadSecurity(SafeFileHandle h)
        {
            // The first call passes no buffer only to learn the needed size; a size of zero means
            // it failed for some other reason.
            GetKernelObjectSecurity(h, OwnerInfo | DaclInfo, null, 0, out uint need);
            if (need == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var buf = new byte[(int)need];
            if (!GetKernelObjectSecurity(h, OwnerInfo | DaclInfo, buf, need, out need))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var sd = new RawSecurityDescriptor(buf, 0);
            string owner = sd.Owner?.Value;
            if (sd.DiscretionaryAcl == null) return (owner, null);
            var list = new List<DataGuard.Ace>();
            foreach (var rule in sd.DiscretionaryAcl)
            {
                // ACEs that are not qualified ACEs are still listed, as kind Other with every mask
                // bit set, so they are not silently dropped from what DataGuard receives.
                if (!(rule is QualifiedAce q)) { list.Add(new DataGuard.Ace(null, DataGuard.AceKind.Other, uint.MaxValue)); continue; }
                var kind = q.AceQualifier == AceQualifier.AccessAllowed ? DataGuard.AceKind.Allow
                         : q.AceQualifier == AceQualifier.AccessDenied ? DataGuard.AceKind.Deny
                         : DataGuard.AceKind.Other;
                list.Add(new DataGuard.Ace(q.SecurityIdentifier?.Value, kind, (uint)q.AccessMask));
            }
            return (owner, list);
        }

        /// <summary>
        /// Builds the data-directory descriptor, splits it into owner and DACL binaries and applies
        /// both through the already open handle; group and SACL are passed as null and left
        /// unchanged.
        /// </summary>
        private static void SetLock(SafeFileHandle h, bool dir)
        {
            var sd = new RawSecurityDescriptor((dir ? DirSd().GetSecurityDescriptorBinaryForm() : FileSd().GetSecurityDescriptorBinaryForm()), 0);
            var owner = new byte[sd.Owner.BinaryLength]; sd.Owner.GetBinaryForm(owner, 0);
            var dacl = new byte[sd.DiscretionaryAcl.BinaryLength]; sd.DiscretionaryAcl.GetBinaryForm(dacl, 0);
            uint err = SetSecurityInfo(h, SeFileObject, OwnerInfo | DaclInfo | ProtectedDacl, owner, null, dacl, null);
            if (err != 0) throw new Win32Exception((int)err);
        }

        /// <summary>
        /// Names are relative to dir and joined with backslashes, so a file in subfolder a is
        /// listed as a\name.
        /// </summary>
        private static List<DataGuard.Entry> Entries(string dir)
        {
            var list = new List<DataGuard.Entry>();
            Collect(dir, "", list, 0);
            return list;
        }

        private static void Collect(string dir, string rel, List<DataGuard.Entry> list, int depth)
        {
            if (depth > MaxDepth) throw new IOException("prilis hluboka slozka");
            foreach (var path in Directory.EnumerateFileSystemEntries(dir))
            {
                if (list.Count >= MaxEntries) throw new IOException("prilis mnoho souboru");
                string name = rel + Path.GetFileName(path);
                Info info;
                string owner = null; List<DataGuard.Ace> aces = null;
                // Attributes and security come from the same handle, so both describe one object
                // even if the path is replaced during the walk.
                using (var h = Open(path, ReadControl | ReadAttributes))
                {
                    info = GetInfo(h);
                    // A reparse entry is listed without owner or ACEs and is never descended into.
                    if (info.Reparse) { list.Add(new DataGuard.Entry { Name = name, Reparse = true, Id = info.Id, IsDir = info.IsDir, Links = info.Links }); continue; }
                    (owner, aces) = ReadSecurity(h);
                }
                list.Add(new DataGuard.Entry { Name = name, Owner = owner, Aces = aces, Id = info.Id, IsDir = info.IsDir, Links = info.Links });
                // The parent's entry is added before its children, then recursion continues with
                // the longer relative prefix.
                if (info.IsDir) Collect(path, name + "\\", list, depth + 1);
            }
        }

        /// <summary>
        /// Null means the directory is absent; only the two native error codes listed count as
        /// absence, and any other open failure propagates. A non-directory or reparse point is
        /// reported without reading its owner.
        /// </summary>
        private static DataGuard.DirState? DirState(string dir)
        {
            SafeFileHandle h;
            try { h = Open(dir, ReadControl | ReadAttributes); }
            catch (Win32Exception e) when (e.NativeErrorCode == 2 || e.NativeErrorCode == 3) { return null; }
            using (h)
            {
                var info = GetInfo(h);
                if (!info.IsDir || info.Reparse)
                    return new DataGuard.DirState { IsDir = info.IsDir, Reparse = info.Reparse };
                return new DataGuard.DirState { IsDir = true, Owner = ReadSecurity(h).Owner };
            }
        }

        /// <summary>
        /// Null means either no problem or no directory. The root's own state is checked first and
        /// the full entry walk runs only if that passes; any exception becomes a message instead of
        /// being thrown.
        /// </summary>
        internal static string Problem(string dir)
        {
            try
            {
                var state = DirState(dir);
                if (state == null) return null;
                var selfProblem = DataGuard.DirSelfProblem(state.Value);
                if (selfProblem != null) return selfProblem;
                return DataGuard.DirProblem(state.Value.Owner, false, Entries(dir));
            }
            catch (Exception e) { return "nelze precist zabezpeceni: " + e.Message; }
        }

        internal static bool Ensure(string dir, Action<string> log) => DataGuard.Ensure(new Ops(dir), log);

        /// <summary>
        /// Keeps no handle between calls; each operation reopens the path and checks it again, so
        /// DataGuard.Ensure decides the order of the steps.
        /// </summary>
        private sealed class Ops : DataGuard.IDirOps
        {
            private readonly string dir;
            internal Ops(string dir) { this.dir = dir; }
            public DataGuard.DirState? Dir() => DirState(dir);
            public void Create() => Directory.CreateDirectory(dir, DirSd());
            public void LockDir()
            {
                using (var h = Open(dir, WriteDac | WriteOwner | ReadControl | ReadAttributes))
                {
                    var info = GetInfo(h);
                    // The kind and owner are re-read on the handle that will write the lock, so a
                    // directory swapped since the last check is refused instead of locked.
                    if (!info.IsDir || info.Reparse || !DataGuard.TrustedSid(ReadSecurity(h).Owner))
                        throw new IOException("slozka se zmenila");
                    SetLock(h, true);
                }
            }
            public List<DataGuard.Entry> Entries() => DataDirWin.Entries(dir);
            /// <summary>
            /// ids are the file ids from an earlier Entries snapshot.
            /// </summary>
            public string LockEntries(HashSet<string> ids) => LockChildren(dir, ids, 0);
            public string Verify() { string why; return Check(dir, out why) ? null : why; }
            /// <summary>
            /// A nonzero attempt number is appended to the name, for example attempt 2 adds -2. The
            /// move uses the directory or file API according to what is at the path now.
            /// </summary>
            public string MoveAside(int attempt)
            {
                var bad = Path.Combine(Path.GetDirectoryName(dir.TrimEnd('\\')),
                    DataGuard.BadName(DateTime.Now) + (attempt > 0 ? "-" + attempt : ""));
                if ((File.GetAttributes(dir) & FileAttributes.Directory) != 0) Directory.Move(dir, bad);
                else File.Move(dir, bad);
                return bad;
            }
        }

        /// <summary>
        /// Returns the first problem as text and stops there; entries locked before it stay locked.
        /// An entry whose id is not in ids has appeared or been replaced since the snapshot, so it
        /// is reported and left unlocked.
        /// </summary>
        private static string LockChildren(string dir, HashSet<string> ids, int depth)
        {
            if (depth > MaxDepth) return "prilis hluboka slozka";
            foreach (var path in Directory.EnumerateFileSystemEntries(dir))
            {
                bool isDir;
                using (var h = Open(path, WriteDac | WriteOwner | ReadControl | ReadAttributes))
                {
                    var info = GetInfo(h);
                    if (!ids.Contains(info.Id))
                        return Path.GetFileName(path) + ": nova nebo nekontrolovana polozka";
                    var link = DataGuard.LinkProblem(info.IsDir, info.Links, info.Reparse);
                    if (link != null) return Path.GetFileName(path) + ": " + link;
                    SetLock(h, info.IsDir);
                    isDir = info.IsDir;
                }
                // Recursion starts only after the entry's handle is closed, so only one write
                // handle is held at a time.
                if (isDir)
                {
                    var err = LockChildren(path, ids, depth + 1);
                    if (err != null) return err;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs Problem first, then makes a direct owner and DACL decision on the root through a
        /// fresh handle. Any exception ends up in why and gives false.
        /// </summary>
        internal static bool Check(string dir, out string why)
        {
            why = Directory.Exists(dir) ? Problem(dir) : "slozka neexistuje";
            if (why != null) return false;
            try
            {
                using (var h = Open(dir, ReadControl | ReadAttributes))
                {
                    var info = GetInfo(h);
                    if (!info.IsDir || info.Reparse) { why = "slozka je odkaz"; return false; }
                    var (owner, aces) = ReadSecurity(h);
                    if (DataGuard.Decide(owner, aces) != DataGuard.Verdict.Ok)
                    { why = "DACL slozky dovoluje zapis cizimu uctu"; return false; }
                }
            }
            catch (Exception e) { why = e.Message; return false; }
            return true;
        }

        /// <summary>
        /// Protection is on and no inherited rules are kept; with container and object inheritance,
        /// new children receive the same SYSTEM and Administrators entries.
        /// </summary>
        private static DirectorySecurity DirSd()
        {
            var sd = new DirectorySecurity();
            sd.SetOwner(Adm);
            sd.SetAccessRuleProtection(true, false);
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (var sid in new[] { Sys, Adm })
                sd.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    inherit, PropagationFlags.None, AccessControlType.Allow));
            return sd;
        }

        /// <summary>
        /// Same owner and entries as DirSd but without inheritance flags, since a file has no
        /// children.
        /// </summary>
        private static FileSecurity FileSd()
        {
            var sd = new FileSecurity();
            sd.SetOwner(Adm);
            sd.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { Sys, Adm })
                sd.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
            return sd;
        }

        /// <summary>
        /// Throws for a directory or any link problem before changing security, so only a plain
        /// file with an acceptable link state gets the data-file lock.
        /// </summary>
        internal static void SecureFile(string path)
        {
            using (var h = Open(path, WriteDac | WriteOwner | ReadControl | ReadAttributes))
            {
                var info = GetInfo(h);
                var problem = info.IsDir ? "slozka" : DataGuard.LinkProblem(false, info.Links, info.Reparse);
                if (problem != null) throw new IOException(path + ": " + problem);
                SetLock(h, false);
            }
        }

        /// <summary>
        /// Checks the open file first (not a directory, link state, owner and DACL), then opens the
        /// parent directory by path and applies the same owner and DACL decision to it. Both must
        /// pass for true.
        /// </summary>
        private static bool HandleOk(SafeFileHandle h, string path)
        {
            var info = GetInfo(h);
            if (info.IsDir || DataGuard.LinkProblem(false, info.Links, info.Reparse) != null) return false;
            var (owner, aces) = ReadSecurity(h);
            if (DataGuard.Decide(owner, aces) != DataGuard.Verdict.Ok) return false;
            using (var d = Open(Path.GetDirectoryName(path), ReadControl | ReadAttributes))
            {
                var di = GetInfo(d);
                if (!di.IsDir || di.Reparse) return false;
                var (dOwner, dAces) = ReadSecurity(d);
                return DataGuard.Decide(dOwner, dAces) == DataGuard.Verdict.Ok;
            }
        }

        /// <summary>
        /// Any failure, including the open, gives false.
        /// </summary>
        internal static bool FileOk(string path)
        {
            try { using (var h = Open(path, ReadControl | ReadAttributes)) return HandleOk(h, path); }
            catch { return false; }
        }

        /// <summary>
        /// Omitting ShareWrite makes the open fail while another handle has write access and blocks
        /// new writers while this one is open, so the checked bytes cannot change during the copy.
        /// Any failure, a failed check or a length over MaxRead gives null.
        /// </summary>
        internal static byte[] ReadChecked(string path)
        {
            try
            {
                using (var h = Open(path, GenericRead | ReadControl | ReadAttributes,
                    ShareRead | ShareDelete))
                {
                    if (!HandleOk(h, path)) return null;
                    using (var s = new FileStream(h, FileAccess.Read))
                    {
                        if (s.Length > MaxRead) return null;
                        var ms = new MemoryStream();
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// before gets the problem found before any change, or null. If there is none and the DACL
        /// is already protected, only the check runs. Otherwise the root is locked, its children
        /// are walked by LockProgChildren, and the tree is checked again. Returns null on success
        /// or a message; exceptions become messages too.
        /// </summary>
        internal static string SecureProgDir(string dir, out string before, Func<string, byte[]> expected = null, string keep = null)
        {
            before = null;
            ProgTiming = null;
            ProgMoved = null;
            var sw = Stopwatch.StartNew();
            try
            {
                var state = DirState(dir);
                if (state == null)
                {
                    // A missing directory is created with the program descriptor and then read
                    // again, so the checks below also cover a directory that could not be created
                    // as expected.
                    Directory.CreateDirectory(dir, ProgSd());
                    state = DirState(dir);
                }
                if (state == null || !state.Value.IsDir || state.Value.Reparse)
                    return "slozka programu je odkaz nebo neni slozka";
                before = ProgProblem(dir);
                if (before == null && ProgDirProtected(dir))
                {
                    ProgTiming = "jen kontrola " + sw.ElapsedMilliseconds + " ms";
                    return null;
                }
                long checkedAt = sw.ElapsedMilliseconds;
                using (var h = Open(dir, WriteDac | WriteOwner | ReadControl | ReadAttributes))
                {
                    var info = GetInfo(h);
                    if (!info.IsDir || info.Reparse) return "slozka se zmenila";
                    SetSd(h, ProgSd().GetSecurityDescriptorBinaryForm());
                }
                string badDir = null;
                var err = LockProgChildren(dir, 0, expected, ref badDir, keep);
                // A quarantine directory that ended up empty is deleted; one that holds entries,
                // or cannot be listed, is reported through ProgMoved.
                if (badDir != null)
                {
                    bool any;
                    try { any = Directory.EnumerateFileSystemEntries(badDir).Any(); }
                    catch { any = true; }
                    if (any) ProgMoved = badDir;
                    else
                    {
                        try { Directory.Delete(badDir, false); } catch { }
                    }
                }
                long lockedAt = sw.ElapsedMilliseconds;
                // The final check runs only when the walk reported nothing. For example checkedAt
                // 12, lockedAt 40 and an end of 55 record phases of 12, 28 and 15 ms.
                err = err ?? ProgProblem(dir);
                ProgTiming = "kontrola " + checkedAt + " ms, zamceni " + (lockedAt - checkedAt)
                    + " ms, kontrola po " + (sw.ElapsedMilliseconds - lockedAt) + " ms";
                return err;
            }
            catch (Exception e) { return "nelze zabezpecit: " + e.Message; }
        }

        /// <summary>
        /// Reads only the DACL control flags; any failure gives false, which sends SecureProgDir
        /// down the full locking path.
        /// </summary>
        private static bool ProgDirProtected(string dir)
        {
            try
            {
                using (var h = Open(dir, ReadControl | ReadAttributes))
                {
                    var info = GetInfo(h);
                    if (!info.IsDir || info.Reparse) return false;
                    GetKernelObjectSecurity(h, DaclInfo, null, 0, out uint need);
                    if (need == 0) return false;
                    var buf = new byte[(int)need];
                    if (!GetKernelObjectSecurity(h, DaclInfo, buf, need, out need)) return false;
                    return (new RawSecurityDescriptor(buf, 0).ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Per entry, the owner and DACL verdict, link state and expected content decide whether to
        /// keep it as is, lock it, lock it only if its bytes match, or move it aside. badDir is
        /// shared through the recursion, so every moved entry lands in one quarantine directory.
        /// </summary>
        private static string LockProgChildren(string dir, int depth, Func<string, byte[]> expected, ref string badDir, string keep = null)
        {
            if (depth > MaxDepth) return "prilis hluboka slozka";
            // Taking at most MaxEntries + 1 finds an oversized directory without listing all of
            // it; 5001 entries give an error before anything is changed.
            var paths = Directory.EnumerateFileSystemEntries(dir).Take(MaxEntries + 1).ToList();
            if (paths.Count > MaxEntries) return "prilis mnoho souboru";
            foreach (var path in paths)
            {
                string name = Path.GetFileName(path);
                Info info;
                bool trusted;
                using (var h = Open(path, ReadControl | ReadAttributes))
                {
                    info = GetInfo(h);
                    string owner = null; List<DataGuard.Ace> aces = null;
                    // Reparse points are not read and never pass, so they are not locked in place.
                    if (!info.Reparse) (owner, aces) = ReadSecurity(h);
                    trusted = !info.Reparse && DataGuard.Decide(owner, aces) == DataGuard.Verdict.Ok;
                }
                bool linked = DataGuard.LinkProblem(info.IsDir, info.Links, info.Reparse) != null;
                // expected is asked only for files directly in the root and returns the bytes that
                // file should have, or null.
                byte[] want = depth == 0 && !info.IsDir && expected != null ? expected(name) : null;
                var act = DataGuard.ProgEntry(trusted, linked, info.IsDir, want != null);
                // At the top level, entries that ProgKeepOnly rejects for keep are moved aside
                // whatever the other checks decided.
                if (depth == 0 && keep != null && !DataGuard.ProgKeepOnly(path, keep)) act = DataGuard.ProgAct.MoveAside;
                // A file that fails the content check is moved aside rather than locked.
                if (act == DataGuard.ProgAct.LockIfSame && !LockIfSame(path, info.Id, want)) act = DataGuard.ProgAct.MoveAside;
                if (act == DataGuard.ProgAct.MoveAside)
                {
                    var moveErr = MoveAside(dir, path, info.IsDir, ref badDir);
                    // A successful move goes on to the next entry; a failed one ends the walk with
                    // that message.
                    if (moveErr == null) continue;
                    return name + ": " + moveErr;
                }
                if (act == DataGuard.ProgAct.Lock)
                {
                    using (var h = Open(path, WriteDac | WriteOwner | ReadControl | ReadAttributes))
                    {
                        var cur = GetInfo(h);
                        // The entry is opened a second time with write rights, so its id is
                        // compared with the first read to refuse an object swapped in between.
                        if (cur.Id != info.Id || DataGuard.LinkProblem(cur.IsDir, cur.Links, cur.Reparse) != null)
                            return name + ": polozka se zmenila";
                        ObjectSecurity sd = cur.IsDir ? (ObjectSecurity)ProgSd() : ProgFileSd();
                        SetSd(h, sd.GetSecurityDescriptorBinaryForm());
                    }
                    if (info.IsDir)
                    {
                        // Subdirectories are walked with no expected content and no keep filter,
                        // so both apply only at the top level.
                        var err = LockProgChildren(path, depth + 1, null, ref badDir, null);
                        if (err != null) return err;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// CreateNew fails if the path already exists, so made stays false and an existing file is
        /// never deleted here. The file gets the program descriptor at creation, is flushed to
        /// disk, and is then checked on a read handle for owner, DACL, links, parent directory and
        /// exact bytes.
        /// </summary>
        internal static void WriteProgFileChecked(string path, byte[] data)
        {
            FileStream check = null;
            bool ok = false, made = false;
            try
            {
                using (var s = new FileStream(path, FileMode.CreateNew, FileSystemRights.Write, FileShare.Read,
                    4096, FileOptions.None, ProgFileSd()))
                {
                    made = true;
                    s.Write(data, 0, data.Length);
                    s.Flush(true);
                    // The check handle is opened while the writer is still open, so it must allow
                    // write sharing; it stays open after the writer closes, keeping the
                    // verification on the object just written.
                    check = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                if (!HandleOk(check.SafeFileHandle, path))
                    throw new IOException(path + ": vlastnik, DACL nebo odkaz po zapisu nesedi");
                var ms = new MemoryStream();
                check.Position = 0;
                check.CopyTo(ms);
                if (!LibPaths.SameBytes(ms.ToArray(), data))
                    throw new IOException(path + ": obsah po zapisu nesedi");
                ok = true;
            }
            finally
            {
                check?.Dispose();
                if (!ok && made)
                {
                    // On any failure the partly written or unverified file is removed; one that
                    // was already there is not this call's.
                    try { File.Delete(path); } catch { }
                }
            }
        }

        /// <summary>
        /// Locks a moved entry and its contents, counting at most MaxEntries per directory. Files
        /// with more than one hard link are not changed, since their security is shared with the
        /// other names. A reparse point gets the file descriptor on the link itself and is not
        /// descended into.
        /// </summary>
        private static string LockQuarantine(string p, int depth)
        {
            if (depth > MaxDepth) return "prilis hluboka slozka";
            Info info;
            using (var h = Open(p, WriteDac | WriteOwner | ReadControl | ReadAttributes))
            {
                info = GetInfo(h);
                if (info.IsDir || info.Links == 1) SetLock(h, info.IsDir && !info.Reparse);
            }
            if (!info.IsDir || info.Reparse) return null;
            int count = 0;
            foreach (var child in Directory.EnumerateFileSystemEntries(p).ToList())
            {
                if (++count > MaxEntries) return "prilis mnoho souboru";
                var err = LockQuarantine(child, depth + 1);
                if (err != null) return err;
            }
            return null;
        }

        /// <summary>
        /// Opening with only ShareRead keeps writers and deleters out while the id, link state,
        /// length and bytes are compared with the earlier snapshot and want; the lock is then set
        /// on that same handle. Any exception gives false.
        /// </summary>
        private static bool LockIfSame(string p, string id, byte[] want)
        {
            try
            {
                using (var h = Open(p, GenericRead | WriteDac | WriteOwner | ReadControl | ReadAttributes, ShareRead))
                {
                    var info = GetInfo(h);
                    if (info.Id != id || info.IsDir || DataGuard.LinkProblem(false, info.Links, info.Reparse) != null) return false;
                    var s = new FileStream(h, FileAccess.Read);
                    // Comparing the length first avoids reading a file that cannot match.
                    if (s.Length != want.Length) return false;
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    if (!LibPaths.SameBytes(ms.ToArray(), want)) return false;
                    SetSd(h, ProgFileSd().GetSecurityDescriptorBinaryForm());
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The quarantine directory is made once per walk, beside the program directory, with a
        /// timestamped name and the data-directory descriptor, then checked for kind and owner.
        /// Only then is the entry moved into it and locked with LockQuarantine.
        /// </summary>
        private static string MoveAside(string progDir, string p, bool isDir, ref string badDir)
        {
            try
            {
                if (badDir == null)
                {
                    string parent = Path.GetDirectoryName(progDir.TrimEnd('\\'));
                    string bad = Path.Combine(parent, "TeltaRio.bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                    int n = 1;
                    // Tries the plain name and then -2 up to -20, twenty names in all; if all
                    // exist, an error is returned.
                    while (Directory.Exists(bad + (n > 1 ? "-" + n : "")) || File.Exists(bad + (n > 1 ? "-" + n : "")))
                    {
                        if (++n > 20) return "nelze zalozit slozku pro odsunuti";
                    }
                    bad += n > 1 ? "-" + n : "";
                    Directory.CreateDirectory(bad, DirSd());
                    var state = DirState(bad);
                    if (state == null || !state.Value.IsDir || state.Value.Reparse || !DataGuard.TrustedSid(state.Value.Owner))
                        return "slozka pro odsunuti nesedi";
                    badDir = bad;
                }
                string target = Path.Combine(badDir, Path.GetFileName(p));
                int i = 2;
                // Name clashes inside the quarantine get -2 up to -1000; beyond that an error is
                // returned.
                while (Directory.Exists(target) || File.Exists(target))
                {
                    if (i > 1000) return "prilis mnoho odsunutych polozek";
                    target = Path.Combine(badDir, Path.GetFileName(p) + "-" + i);
                    i++;
                }
                if (isDir) Directory.Move(p, target);
                else File.Move(p, target);
                var err = LockQuarantine(target, 0);
                return err == null ? null : "odsunuto, ale nezamceno (" + err + ")";
            }
            catch (Exception e) { return "nelze odsunout (" + e.Message + ")"; }
        }

        /// <summary>
        /// The root must be a real directory whose owner and DACL get an Ok verdict; only then are
        /// all entries passed to DirProblem. Exceptions become messages.
        /// </summary>
        internal static string ProgProblem(string dir)
        {
            try
            {
                using (var h = Open(dir, ReadControl | ReadAttributes))
                {
                    var info = GetInfo(h);
                    if (!info.IsDir || info.Reparse) return "slozka je odkaz";
                    var (owner, aces) = ReadSecurity(h);
                    if (DataGuard.Decide(owner, aces) != DataGuard.Verdict.Ok)
                        return "slozka: vlastnik " + (owner ?? "?") + " nebo zapis pro cizi ucet";
                    return DataGuard.DirProblem(owner, false, Entries(dir));
                }
            }
            catch (Exception e) { return "nelze precist zabezpeceni: " + e.Message; }
        }

        /// <summary>
        /// Works like SetLock but applies any given binary descriptor; owner and DACL are set with
        /// protection, group and SACL are left unchanged.
        /// </summary>
        private static void SetSd(SafeFileHandle h, byte[] bin)
        {
            var sd = new RawSecurityDescriptor(bin, 0);
            var owner = new byte[sd.Owner.BinaryLength]; sd.Owner.GetBinaryForm(owner, 0);
            var dacl = new byte[sd.DiscretionaryAcl.BinaryLength]; sd.DiscretionaryAcl.GetBinaryForm(dacl, 0);
            uint err = SetSecurityInfo(h, SeFileObject, OwnerInfo | DaclInfo | ProtectedDacl, owner, null, dacl, null);
            if (err != 0) throw new Win32Exception((int)err);
        }

        /// <summary>
        /// Unlike DirSd, Users and OWNER RIGHTS get read and execute, inherited by children, while
        /// only SYSTEM and Administrators get full control.
        /// </summary>
        private static DirectorySecurity ProgSd()
        {
            var sd = new DirectorySecurity();
            sd.SetOwner(Adm);
            sd.SetAccessRuleProtection(true, false);
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            sd.AddAccessRule(new FileSystemAccessRule(Sys, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(Adm, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(Usr, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(OwnerRights, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            return sd;
        }

        private static FileSecurity ProgFileSd()
        {
            var sd = new FileSecurity();
            sd.SetOwner(Adm);
            sd.SetAccessRuleProtection(true, false);
            sd.AddAccessRule(new FileSystemAccessRule(Sys, FileSystemRights.FullControl, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(Adm, FileSystemRights.FullControl, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(Usr, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(OwnerRights, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            return sd;
        }

        /// <summary>
        /// The data goes to a .tmp file beside the target, first deleting any leftover one. An
        /// existing target is swapped with File.Replace and no backup, otherwise the file is moved
        /// into place. Securing, when asked, happens after the final file is in place.
        /// </summary>
        internal static void WriteAtomic(string path, byte[] data, bool secure)
        {
            string tmp = path + ".tmp";
            try { File.Delete(tmp); } catch { }
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Replace(tmp, path, null, true);
            else File.Move(tmp, path);
            if (secure) SecureFile(path);
        }
    }
}
