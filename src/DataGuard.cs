using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeltaRio {
  /// Data runtime guards.
  internal static class DataGuard {
    internal const string SystemSid = "S-1-5-18";
    internal const string AdminsSid = "S-1-5-32-544";

    // Dangerous rights: write data (2), append data (4; on a folder this
    // creates subfolders), WriteEA (16), delete child (64), WriteAttributes
    // (256), Delete (65536), WriteDac (262144), WriteOwner (524288),
    // MaximumAllowed (33554432), GenericAll (268435456),
    // GenericWrite (1073741824).
    internal const uint WriteData = 0x2;
    internal const uint AppendData = 0x4;
    internal const uint WriteEa = 0x10;
    internal const uint DeleteChild = 0x40;
    internal const uint WriteAttributes = 0x100;
    internal const uint Delete = 0x00010000;
    internal const uint WriteDac = 0x00040000;
    internal const uint WriteOwner = 0x00080000;
    internal const uint MaximumAllowed = 0x02000000;
    internal const uint GenericAll = 0x10000000;
    internal const uint GenericWrite = 0x40000000;

    /// <summary>
    /// Any one of these bits held by an untrusted account fails the check; read-only rights such as
    /// ReadData (1) or ReadAttributes (128) pass.
    /// </summary>
    internal const uint Dangerous = WriteData | AppendData | WriteEa | DeleteChild
        | WriteAttributes | Delete | WriteDac | WriteOwner | MaximumAllowed
        | GenericAll | GenericWrite;

    // Prefix of the log line written when the data folder is replaced.
    internal const string ReplacedLog =
      "CHYBA: datová složka měla cizího vlastníka – založena nová";

    /// Accounts we trust with files and with server data: LocalSystem and
    /// BUILTIN\Administrators.
    internal static bool TrustedSid(string sid) {
      // Null is never trusted, so an unknown owner always fails; the comparison ignores case, so
      // "s-1-5-18" also matches.
      return sid != null && (string.Equals(sid, SystemSid, StringComparison.OrdinalIgnoreCase)
          || string.Equals(sid, AdminsSid, StringComparison.OrdinalIgnoreCase));
    }

    internal enum AceKind { Allow, Deny, Other }
    internal struct Ace {
      internal string Sid; internal AceKind Kind; internal uint Mask;
      internal Ace(string sid, AceKind kind, uint mask) { Sid = sid; Kind = kind; Mask = mask; }
    }

    internal enum Verdict { Ok, Unreadable }

    /// Owner must be trusted; then the ACEs are checked. Unknown ACE types
    /// can hide deny entries, better to fail closed.
    internal static Verdict Decide(string ownerSid, IEnumerable<Ace> aces) {
      if (!TrustedSid(ownerSid)) return Verdict.Unreadable;
      if (aces == null) return Verdict.Unreadable;
      foreach (var a in aces) {
        // Deny entries only take rights away, so they are skipped instead of checked.
        if (a.Kind == AceKind.Deny) continue;
        // An entry of unknown type fails the whole list, even if it would grant nothing.
        if (a.Kind == AceKind.Other) return Verdict.Unreadable;
        // Example: AppendData (4) granted to a non-trusted account fails, while the same right
        // granted to LocalSystem passes.
        if ((a.Mask & Dangerous) != 0 && !TrustedSid(a.Sid))
          return Verdict.Unreadable;
      }
      return Verdict.Ok;
    }

    /// Reparse/hard-linked entry as a human readable problem (null = OK).
    internal static string LinkProblem(bool isDir, uint links, bool reparse) {
      if (reparse) return "odkaz (reparse point)";
      // A file must have exactly one name, so a count of 0 fails as well; folders skip the count.
      if (!isDir && links != 1) return "pevny odkaz (" + links + " jmen)";
      return null;
    }

    internal sealed class Entry {
      internal string Name, Owner;
      internal List<Ace> Aces;
      internal bool Reparse;
      /// <summary>
      /// Defaults to 1, so an entry whose link count was never set passes LinkProblem.
      /// </summary>
      internal uint Links = 1;
      internal string Id;
      internal bool IsDir;
    }

    /// First problem of the folder or of an entry inside it: a link, an
    /// untrusted owner or write access for an untrusted account (null = OK).
    internal static string DirProblem(string dirOwner, bool dirReparse,
        IEnumerable<Entry> entries) {
      if (dirReparse) return "slozka je odkaz (reparse point)";
      if (!TrustedSid(dirOwner)) return "vlastnik slozky " + (dirOwner ?? "?");
      foreach (var e in entries ?? Enumerable.Empty<Entry>()) {
        // A null entry fails the whole folder instead of being skipped.
        if (e == null) return "necitelna polozka";
        string link = LinkProblem(e.IsDir, e.Links, e.Reparse);
        if (link != null) return e.Name + ": " + link;
        if (!TrustedSid(e.Owner)) return e.Name + ": vlastnik " + (e.Owner ?? "?");
        if (Decide(e.Owner, e.Aces) != Verdict.Ok)
          return e.Name + ": zapis pro cizi ucet";
      }
      return null;
    }

    /// Minimal state of the active folder itself.
    internal struct DirState { internal bool IsDir, Reparse; internal string Owner; }

    internal static string DirSelfProblem(DirState d) {
      if (!d.IsDir) return "neni slozka";
      if (d.Reparse) return "slozka je odkaz (reparse point)";
      if (!TrustedSid(d.Owner)) return "vlastnik slozky " + (d.Owner ?? "?");
      return null;
    }

    internal interface IDirOps {
      DirState? Dir();
      void Create();
      void LockDir();
      List<Entry> Entries();
      /// Lock failed entries; returns null when all succeeded.
      string LockEntries(HashSet<string> ids);
      string Verify();
      string MoveAside(int attempt);
    }

    /// Folder guard logic on an injected set of operations (fake in tests).
    internal static bool Ensure(IDirOps ops, Action<string> log) {
      // At most three rounds. Each round that finds a problem moves the folder aside with its
      // attempt number (0 to 2) and creates a new one.
      for (int attempt = 0; attempt < 3; attempt++) {
        DirState? cur = ops.Dir();
        // A missing folder is created and checked in the next round, without a move-aside.
        if (cur == null) { ops.Create(); continue; }
        string prob = DirSelfProblem(cur.Value);
        if (prob == null) {
          try {
            ops.LockDir();
            var entries = ops.Entries();
            // Passes false for reparse because DirSelfProblem has already rejected a reparse
            // folder.
            prob = DirProblem(cur.Value.Owner, false, entries);
            if (prob == null) {
              var ids = new HashSet<string>(StringComparer.Ordinal);
              foreach (var en in entries) {
                // Every entry needs a non-empty ID, unique by ordinal comparison; LockEntries
                // receives exactly this set.
                if (string.IsNullOrEmpty(en.Id) || !ids.Add(en.Id)) {
                  prob = en.Name + ": bez ID nebo dvakrat"; break;
                }
              }
              if (prob == null) prob = ops.LockEntries(ids);
            }
          } catch (Exception ex) { prob = "nelze zkontrolovat: " + ex.Message; }
          if (prob == null) {
            string post = ops.Verify();
            // A failed check after locking returns false at once, without moving the folder aside
            // or retrying.
            if (post == null) return true;
            log("datova slozka po zamceni neprosla: " + post);
            return false;
          }
        }
        string bak = ops.MoveAside(attempt);
        ops.Create();
        log(ReplacedLog + " (" + prob + "; puvodni presunuta do " + bak + ")");
      }
      // Reached when all three rounds found a problem; the folder created in the last round is not
      // checked here.
      return false;
    }

    internal enum ProgAct { Lock, LockIfSame, MoveAside }

    /// Links are always moved aside and trusted entries are locked. Of the
    /// foreign entries only known files are locked if they are unchanged;
    /// everything else is moved aside.
    internal static ProgAct ProgEntry(bool trusted, bool link, bool isDir, bool known) {
      if (link) return ProgAct.MoveAside;
      if (trusted) return ProgAct.Lock;
      // Only a known regular file may be locked if unchanged; a foreign folder or unknown file is
      // moved aside.
      if (!(!isDir && known)) return ProgAct.MoveAside;
      return ProgAct.LockIfSame;
    }

    /// True when the entry is the path to keep (case-insensitive, trailing
    /// backslashes ignored).
    internal static bool ProgKeepOnly(string entry, string keep) {
      // Example: "C:\X\" and "c:\x" match; a null on either side never matches.
      return keep != null && entry != null
        && string.Equals(entry.TrimEnd('\\'), keep.TrimEnd('\\'),
                         StringComparison.OrdinalIgnoreCase);
    }

    internal static string BadName(DateTime local) {
      // The name has one-second resolution, so two calls within the same second give the same
      // name; the invariant culture keeps the digits fixed.
      return "TeltaRio.bad-" + local.ToString("yyyyMMdd-HHmmss",
                                              CultureInfo.InvariantCulture);
    }
  }
}
