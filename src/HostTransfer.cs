/*
 * Handles file transfers for one host session: browser uploads into the user's folders, downloads
 * of host files, and recursive file listings. Control messages arrive and leave as JSON
 * dictionaries, and file data travels as binary frames with a 6-byte header that carries the
 * transfer id. An upload must go UpStart, UpData frames, then UpEnd or UpCancel; UpStart reports
 * how many bytes of the ".nsrpart" already exist so the client can resume from there. Downloads
 * and listings run on background tasks, so the upload and download maps are guarded by locks, and
 * CloseAll closes open uploads and cancels running downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
namespace TeltaRio
{
    internal sealed class HostTransfer
    {
        private readonly HostSession s;
        /// <summary>
        /// The limit is 16 MiB of JSON text, which has to hold a Tree reply of up to 20000 entries.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        // ohlásí nově založený .nsrpart
        internal static Action<string> PartOpened;
        /// <summary>
        /// One open upload: the part stream being appended to, the part path, the checked final
        /// path, the sanitized relative name and the declared size.
        /// </summary>
        private sealed class Up { public FileStream Fs; public string Part, Final, Name; public long Size; }
        /// <summary>
        /// Keyed by the client's transfer id; UpStart with an id already in use first closes the
        /// older entry.
        /// </summary>
        private readonly Dictionary<uint, Up> ups = new Dictionary<uint, Up>();
        /// <summary>
        /// An entry is removed by its own download task only while it is still the current source
        /// for that id, or by CloseAll.
        /// </summary>
        private readonly Dictionary<uint, CancellationTokenSource> dls = new Dictionary<uint, CancellationTokenSource>();
        internal HostTransfer(HostSession s) { this.s = s; }

        private void Send(Dictionary<string, object> o) { s.Text(Json.Serialize(o), false); }
        /// <summary>
        /// Sends "xerr" with the id, so the client can tie the failure to the right transfer.
        /// </summary>
        private void Err(uint id, Exception e)
        { Send(new Dictionary<string, object> { { "t", "xerr" }, { "id", id }, { "msg", Msg(e) } }); }
        // převod výjimky na přeloženou hlášku; UserMessage už nese hotovou lidskou hlášku.
        internal static string Msg(Exception e)
        {
            if (e is UserMessage) return e.Message;
            if (e is UnauthorizedAccessException) return Tr.T("xfer.denied");
            if (e is FileNotFoundException || e is DirectoryNotFoundException) return Tr.T("xfer.notfound");
            if (e is IOException) return Tr.F("xfer.inuse", e.Message);
            return Tr.T("xfer.failed");
        }
        // relativní cesta z prohlížeče je nedůvěryhodná. Odstraní neplatné a řídicí
        // znaky i znaky kategorie Format (např. U+202E, který obrací zobrazenou příponu)
        internal static string SafeRel(string rel)
        {
            // Both slash kinds split the path, and trailing dots and spaces are trimmed, so "..\x"
            // gives ".." which trims to empty and is dropped, leaving just "x"; no component can
            // climb upward.
            string[] parts = (rel ?? "").Replace('\\', '/').Split('/')
                .Select(p => new string(p.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)
                                                    && !char.IsControl(ch) && char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.Format).ToArray())
                           .Trim().TrimEnd('.', ' '))
                .Where(p => p.Length > 0 && p != "." && p != "..").ToArray();
            // Allows 1 to 32 components, each at most 200 characters after cleaning.
            if (parts.Length == 0 || parts.Length > 32 || parts.Any(p => p.Length > 200))
                throw new UserMessage(Tr.T("xfer.badname"));
            foreach (string p in parts)
            {
                // Only the part before the first dot is tested, so "nul.txt" and "Com1.log" are
                // rejected as Windows device names.
                string stem = p.Split('.')[0].ToUpperInvariant();
                if (Regex.IsMatch(stem, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$"))
                    throw new UserMessage(Tr.T("xfer.badname"));
            }
            return Path.Combine(parts);
        }
        internal void UpStart(Dictionary<string, object> o)
        {
            uint id = Id(o);
            try
            {
                // The name is sanitized before any filesystem access, so a bad name fails with
                // xerr before anything is opened.
                string dir = Str(o, "dir"), rel = SafeRel(Str(o, "name"));
                long size = Num(o, "size");
                // Zero is allowed; only negative sizes are refused.
                if (size < 0) throw new UserMessage(Tr.T("xfer.badsize"));
                // Drops any upload still open under this id so its stream is released before the
                // same part may be reopened.
                Close(id);
                // celé pod UserFiles.As, i nový part se zapíše impersonovaně
                Up up = UserFiles.As(tok =>
                {
                    // An empty or missing dir means the user's desktop; any other dir goes through
                    // UserFiles.Check.
                    string baseDir = string.IsNullOrEmpty(dir) ? UserFiles.DesktopDir(tok) : UserFiles.Check(dir);
                    string destPath = Path.GetFullPath(Path.Combine(baseDir, rel));
                    // The trailing separator stops "C:\Data2\x" from passing as inside "C:\Data";
                    // the comparison ignores case as Windows paths do.
                    if (!destPath.StartsWith(Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new UserMessage(Tr.T("xfer.badname"));
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                    try
                    {   // když to míň než s rezervou nevejde, není proč to honit až k bodu selhání
                        DriveInfo di = new DriveInfo(Path.GetPathRoot(destPath));
                        // Needs the size plus a 500 MiB reserve: a 1 GiB upload requires about
                        // 1.49 GiB free.
                        if (di.AvailableFreeSpace < size + 500L * 1024 * 1024) throw new UserMessage(Tr.T("xfer.nospace"));
                    }
                    catch (ArgumentException) { }   // UNC/neznámý disk — nelze zjistit, nechej to plynout
                    string part = destPath + ".nsrpart";
                    bool fresh = !File.Exists(part);
                    // OpenOrCreate keeps existing bytes so a repeated UpStart resumes at the end;
                    // FileShare.Read lets others read the part while it is written.
                    FileStream fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 1024 * 1024);
                    if (fresh) PartOpened?.Invoke(part);   // první otevření nového .nsrpart
                    if (fs.Length > size) fs.SetLength(0);  // part je delší než soubor — začít znovu
                    fs.Seek(0, SeekOrigin.End);
                    return new Up { Fs = fs, Part = part, Final = destPath, Name = rel, Size = size };
                });
                lock (ups) ups[id] = up;
                // "off" is the part length after any reset, i.e. the byte offset the client should
                // continue sending from.
                Send(new Dictionary<string, object> { { "t", "upok" }, { "id", id }, { "off", up.Fs.Length } });
            }
            catch (Exception e) { Err(id, e); }
        }
        internal void UpData(byte[] pt)
        {
            // Frame layout read here: bytes 2 to 5 are the big-endian id, the payload starts at
            // byte 6. Short frames and unknown ids are dropped without a reply.
            if (pt.Length < 6) return;
            uint id = ((uint)pt[2] << 24 | (uint)pt[3] << 16 | (uint)pt[4] << 8 | pt[5]);
            Up up; lock (ups) ups.TryGetValue(id, out up);
            if (up == null) return;
            int n = pt.Length - 6;
            try
            {
                // True for every frame while the part length lies in the last 256 KiB of each 10
                // MiB, e.g. from 9.75 MiB up to 10 MiB, so the unlock check runs about once per 10
                // MiB.
                if (up.Fs.Length / (256L * 1024) % 40 == 39 && !UserFiles.Unlocked()) throw new UserMessage(Tr.T("xfer.lockedmid"));
                // Data beyond the declared size aborts the upload; on any failure the stream is
                // closed but the part file stays on disk.
                if (up.Fs.Length + n > up.Size) throw new UserMessage(Tr.T("xfer.longer"));
                up.Fs.Write(pt, 6, n);
            }
            catch (Exception e) { Close(id); Err(id, e); }
        }
        internal void UpEnd(Dictionary<string, object> o)
        {
            Up up;
            uint id = Id(o);
            // Removing the entry before the task starts makes any late data frames for this id be
            // ignored.
            lock (ups) { ups.TryGetValue(id, out up); ups.Remove(id); }
            if (up == null) return;
            // dokončení souboru (přesun + SHA celého) čte celý soubor — mimo vlákno čtení
            Task.Run(() =>
            {
                try
                {
                    up.Fs.Flush();
                    long lenUp = up.Fs.Length;
                    up.Fs.Dispose();
                    // A short upload fails here; the part remains, and a later UpStart with the
                    // same name resumes from its length.
                    if (lenUp != up.Size) throw new UserMessage(Tr.F("xfer.partial", lenUp, up.Size));
                    // přesun i SHA jdou impersonovaně
                    string final = UserFiles.As(tok =>
                    {
                        string dest = up.Final;
                        // Avoids overwriting: if "report.pdf" exists the file becomes "report
                        // (2).pdf", then "(3)" and so on.
                        for (int i = 2; File.Exists(dest); i++)
                            dest = Path.Combine(Path.GetDirectoryName(up.Final), Path.GetFileNameWithoutExtension(up.Final) + " (" + i + ")" + Path.GetExtension(up.Final));
                        File.Move(up.Part, dest);
                        return dest;
                    });
                    // The hash is read back from the moved file, so it covers what actually landed
                    // on disk.
                    string sha = UserFiles.As(tok => Sha(final));
                    HostAgent.Log("soubor nahran: " + Path.GetFileName(final) + " (" + lenUp + " B)");
                    Send(new Dictionary<string, object> { { "t", "updone" }, { "id", id }, { "name", Path.GetFileName(final) }, { "sha", sha } });
                }
                catch (Exception e) { try { up.Fs.Dispose(); } catch { } Err(id, e); }
            });
        }
        internal void UpCancel(Dictionary<string, object> o)
        {
            Up up; uint id = Id(o);
            lock (ups) { ups.TryGetValue(id, out up); ups.Remove(id); }
            if (up == null) return;
            // Unlike the error paths, cancelling deletes the part; any failure in closing or
            // deleting is ignored.
            try { up.Fs.Dispose(); UserFiles.As(tok => { File.Delete(up.Part); return true; }); } catch { }
        }

        internal void Dl(Dictionary<string, object> o)
        {
            uint id = Id(o);
            string path = Str(o, "path");
            // A negative offset is treated as 0.
            long off = Math.Max(0L, Num(o, "off"));
            CancellationTokenSource cts = new CancellationTokenSource();
            lock (dls)
            {
                CancellationTokenSource old;
                // A repeated request with the same id cancels the older task; that task's cleanup
                // then leaves the new source alone.
                if (dls.TryGetValue(id, out old)) old.Cancel();
                dls[id] = cts;
            }
            Task.Run(async () =>
            {
                FileStream fs = null;
                try
                {
                    fs = UserFiles.OpenRead(path);
                    if (off > fs.Length) off = 0;            // soubor ubylý od předchozího stažení — od začátku
                    fs.Seek(off, SeekOrigin.Begin);
                    Send(new Dictionary<string, object> { { "t", "dlbeg" }, { "id", id }, { "name", Path.GetFileName(path) }, { "size", fs.Length }, { "off", off } });
                    // Room for a 256 KiB payload after the header; header bytes are written once
                    // because only the payload changes between frames.
                    byte[] buf = new byte[256 * 1024 + 6];
                    buf[0] = 0x0d; buf[1] = (byte)(id >> 24); buf[2] = (byte)(id >> 16); buf[3] = (byte)(id >> 8); buf[4] = (byte)id;
                    // Hashing while streaming only works from offset 0; a resumed download hashes
                    // the whole file after the loop.
                    SHA256 sha = off == 0 ? SHA256.Create() : null;
                    int n;
                    int k = 0;
                    // Each read is capped by both the buffer and the session's BulkChunk.
                    while ((n = fs.Read(buf, 6, Math.Min(buf.Length - 6, s.Flow.BulkChunk))) > 0)
                    {
                        // Cancellation returns without "dlend"; the finally block still closes the
                        // file.
                        if (cts.IsCancellationRequested || s.IsClosed) return;
                        // Checks the unlock state on every 40th chunk.
                        if (++k % 40 == 0 && !UserFiles.Unlocked()) throw new UserMessage(Tr.T("xfer.lockedmid"));
                        // pauza, dokud odchozí fronta nemá místo
                        while (!s.BulkOk(3000000L) && !cts.IsCancellationRequested && !s.IsClosed) await Task.Delay(5);
                        sha?.TransformBlock(buf, 6, n, null, 0);
                        // A fresh array per frame, so what is handed to Binary is not overwritten
                        // by the next read into buf.
                        byte[] frm = new byte[n + 6];
                        Buffer.BlockCopy(buf, 0, frm, 0, n + 6);
                        s.Binary(frm);   // ohromný soubor = chybový konec kanálu — pauza výše drží frontu prázdnou
                    }
                    string fileSha;
                    if (sha != null) { sha.TransformFinalBlock(new byte[0], 0, 0); fileSha = Hex(sha.Hash); }
                    else { fs.Dispose(); fs = null; fileSha = UserFiles.As(tok => Sha(path)); }   // pokračování od offsetu — SHA celého souboru
                    Send(new Dictionary<string, object> { { "t", "dlend" }, { "id", id }, { "sha", fileSha } });
                    HostAgent.Log("soubor stazen: " + Path.GetFileName(path));
                }
                catch (Exception e) { Err(id, e); }
                finally
                {
                    if (fs != null) fs.Dispose();
                    // Removes the entry only if it still holds this task's source, not one
                    // installed by a later request with the same id.
                    lock (dls) { CancellationTokenSource cur; if (dls.TryGetValue(id, out cur) && cur == cts) dls.Remove(id); }
                }
            });
        }
        internal void DlStop(Dictionary<string, object> o)
        {
            uint id = Id(o);
            // Only signals cancellation; the task itself removes the entry.
            lock (dls) { CancellationTokenSource cts; if (dls.TryGetValue(id, out cts)) cts.Cancel(); }
        }
        /// <summary>
        /// Lists files under a path on a background task with an explicit stack instead of
        /// recursion, replying "tree!" with either the files or an error text.
        /// </summary>
        internal void Tree(Dictionary<string, object> o)
        {
            string path = Str(o, "path");
            Task.Run(() =>
            {
                try
                {
                    List<Dictionary<string, object>> files = UserFiles.As(tok =>
                    {
                        DirectoryInfo root = new DirectoryInfo(UserFiles.Check(path));
                        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                        Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
                        stack.Push(root);
                        // Stops after 20000 files; any directories still on the stack are not
                        // visited.
                        while (stack.Count > 0 && list.Count < 20000)
                        {
                            DirectoryInfo cur = stack.Pop();
                            List<FileSystemInfo> items;
                            // Directories that cannot be enumerated are skipped silently.
                            try { items = cur.EnumerateFileSystemInfos().ToList(); } catch { continue; }
                            foreach (FileSystemInfo fsi in items)
                            {
                                // Skips hidden and system entries and reparse points, so junctions
                                // and symbolic links are not followed.
                                if ((fsi.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                                if ((fsi.Attributes & FileAttributes.Directory) != 0) { stack.Push((DirectoryInfo)fsi); continue; }
                                // "r" is the path relative to root, "p" the full path, "s" the
                                // size in bytes.
                                list.Add(new Dictionary<string, object>
                                {
                                    { "r", fsi.FullName.Substring(root.FullName.TrimEnd('\\').Length + 1) },
                                    { "p", fsi.FullName },
                                    { "s", ((FileInfo)fsi).Length }
                                });
                                if (list.Count >= 20000) break;
                            }
                        }
                        return list;
                    });
                    Send(new Dictionary<string, object> { { "t", "tree!" }, { "path", path }, { "files", files } });
                }
                catch (Exception e) { Send(new Dictionary<string, object> { { "t", "tree!" }, { "path", path }, { "err", Msg(e) } }); }
            });
        }
        /// <summary>
        /// Upload parts are closed but left on disk here, so they can still be resumed.
        /// </summary>
        internal void CloseAll()
        {
            lock (ups)
            {
                foreach (Up up in ups.Values) { try { up.Fs.Dispose(); } catch { } }
                ups.Clear();
            }
            lock (dls)
            {
                foreach (CancellationTokenSource cts in dls.Values) cts.Cancel();
                dls.Clear();
            }
        }
        private void Close(uint id)
        {
            Up up; lock (ups) { ups.TryGetValue(id, out up); ups.Remove(id); }
            try { if (up != null) up.Fs.Dispose(); } catch { }
        }
        /// <summary>
        /// FileShare.ReadWrite lets the hash open a file that another process holds open for
        /// writing.
        /// </summary>
        private static string Sha(string path)
        { using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
          using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(fs)); }
        private static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }
        /// <summary>
        /// A missing or null id gives 0; the cast from long keeps only the low 32 bits in the
        /// default unchecked context.
        /// </summary>
        private static uint Id(Dictionary<string, object> o) { object v; return o.TryGetValue("id", out v) && v != null ? (uint)Convert.ToInt64(v) : 0u; }
        private static long Num(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v != null ? Convert.ToInt64(v) : 0; }
        /// <summary>
        /// Any non-string value gives null, just like a missing key.
        /// </summary>
        private static string Str(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) ? v as string : null; }
    }
}
