/*
 * Holds a Czech and English string table for the app's user interface and decides which of the two
 * languages to show. Build fills a single ordinal-keyed dictionary once, during static
 * initialization, from three grouped adder methods; each row is a two-element array with Czech at
 * index 0 and English at index 1. The chosen language is cached in a static field: Lang loads it
 * lazily from an optional file and otherwise falls back to the UI culture, while Set changes it,
 * can store it and raises Changed. UseFile and UseIo clear the cache so that the next read of Lang
 * loads again. T, F and In look up text, falling back to Czech and then to the key itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TeltaRio {
    /// <summary>
    /// All state is static and shared by the whole process. The only language codes kept in lang or
    /// written to the file are "cs" and "en", because every value passes through Norm or FromName
    /// first.
    /// </summary>
    internal static class Tr {
        /// <summary>
        /// Cached language code, either "cs" or "en", or null when nothing is cached. Null makes
        /// the next read of Lang go back to the file and the culture; UseIo and UseFile reset it to
        /// null, and Lang and Set fill it.
        /// </summary>
        private static string lang;
        /// <summary>
        /// Path of the file that stores the chosen language, or null. While it is null, Lang skips
        /// the file and goes straight to the UI culture, and Set keeps the choice in memory only.
        /// </summary>
        private static string file;
        /// <summary>
        /// Optional reader for the language file. When it is set, Lang uses it instead of
        /// File.ReadAllText and accepts at most 16 bytes, which it decodes as ASCII.
        /// </summary>
        private static Func<string, byte[]> read;
        /// <summary>
        /// Optional writer for the language file. When it is set, Set hands it the ASCII bytes of
        /// the code every time it stores a choice, with no directory creation and no check against
        /// what the file already holds.
        /// </summary>
        private static Action<string, byte[]> write;

        /// <summary>
        /// Either delegate may be null. A null reader or writer sends that direction back to direct
        /// File calls, so passing two nulls restores the default behaviour.
        /// </summary>
        internal static void UseIo(Func<string, byte[]> r, Action<string, byte[]> w) {
            read=r; write=w;
            // Clearing the cache makes the next read of Lang go through the new reader. Without
            // this, a language loaded earlier by the old path would stay in effect. Changed is not
            // raised here, even if the reloaded value turns out different.
            lang=null; // znovu nacist
        }

        /// <summary>
        /// Runs exactly once, from the initializer of D, and the dictionary it returns is never
        /// rebuilt afterwards.
        /// </summary>
        private static Dictionary<string,string[]> Build() {
            // Ordinal comparison makes keys match exactly and case-sensitively, byte for byte, so
            // "Banner.end" does not find "banner.end" and the lookup does not depend on the
            // current culture.
            Dictionary<string,string[]> d = new Dictionary<string,string[]>(StringComparer.Ordinal);
            // Order matters because A keeps the first row registered under a key. A key added here
            // wins over the same key added later in AddSetup or AddHost, and the later one only
            // ends up in Duplicates.
            AddCommon(d);
            AddSetup(d);
            AddHost(d);
            return d;
        }

        /// <summary>
        /// The cs and en arguments fill index 0 and index 1 of the row, and T, In and F all read
        /// the row by those positions. An empty or null en value is allowed; lookups then show the
        /// Czech text instead.
        /// </summary>
        private static void A(Dictionary<string,string[]> d, string key, string cs, string en) {
            // A repeated key does not overwrite the existing row. It is recorded in Duplicates and
            // otherwise ignored, so the row added first stays the one in use.
            if(d.ContainsKey(key)) { Duplicates.Add(key); return; }
            d[key]=new string[]{cs,en};
        }

        /// <summary>
        /// Entries whose Czech and English texts are identical, such as the language names, read
        /// the same in either language. In particular each language name appears in its own
        /// language whichever language is active.
        /// </summary>
        private static void AddCommon(Dictionary<string,string[]> d) {
            A(d,"app.name","NS Remote","NS Remote");
            A(d,"lang.cs","Čeština","Čeština");
            A(d,"lang.en","English","English");
        }

        /// <summary>
        /// Read-only view of the whole table: callers can enumerate keys and rows but cannot add or
        /// remove entries. The arrays are the same instances that T and In read.
        /// </summary>
        internal static IReadOnlyDictionary<string,string[]> All { get { return D; } }

        /// Jazyk systemu: čeština jen pro cs/sk, jinak angličtina.
        internal static string FromCulture(CultureInfo c) { return FromName(c==null ? null : c.TwoLetterISOLanguageName); }

        /// "cs"/"cs-CZ"/"en_GB" → "cs"/"en".
        internal static string FromName(string n) {
            // A null name becomes "" and then maps to "en" at the end. Trimming and lowering first
            // make " CS-cz " behave exactly like "cs".
            n=(n==null ? "" : n).Trim().ToLowerInvariant();
            // Both the hyphen form (cs-CZ) and the underscore form (en_GB) of a culture tag are
            // handled. Only the part before the first separator is kept.
            int i=n.IndexOfAny(new char[]{'-','_'});
            // Trace for "sk_SK": the separator is found at index 2, so n becomes "sk". For "de" no
            // separator is found and n stays unchanged.
            if(i>=0) n=n.Substring(0,i);
            // Slovak maps to Czech, and every other language, including the empty string and the
            // invariant culture's "iv", maps to English. The result is therefore always one of the
            // two supported codes.
            return (n=="cs" || n=="sk") ? "cs" : "en";
        }

        /// <summary>
        /// Stricter than FromName: only the exact codes "cs" and "en" are accepted, after trimming
        /// and lowering, and anything else gives null. For example " EN\r\n" becomes "en", while
        /// "cs-CZ" and "sk" both give null.
        /// </summary>
        internal static string Norm(string v) {
            v=(v==null ? "" : v).Trim().ToLowerInvariant();
            // A null result is how callers detect an invalid value: Lang then falls back to the
            // culture, and Set rejects the call and returns false.
            return (v=="cs" || v=="en") ? v : null;
        }

        /// <summary>
        /// Clearing lang makes the next read of Lang load from the new path, or from the culture if
        /// that file does not exist. A null path turns both loading and storing off.
        /// </summary>
        internal static void UseFile(string path) { file=path; lang=null; }

        /// Vybrany jazyk: naposledy ulozena volba, jinak (prvni start) jazyk systemu.
        internal static string Lang {
            // Resolution order: the cached value first, then the file, then the current UI
            // culture. Whichever of them produces the value, it is cached, so the file is read at
            // most once until the cache is cleared again.
            get {
                // Once a value is cached, later changes to the file or to the UI culture have no
                // effect until UseFile or UseIo clears the cache.
                if(lang!=null) return lang;
                string v = null;
                try {
                    // A missing file or a null path leaves v null, and the culture then decides.
                    // File.Exists is checked on both the delegate path and the direct path.
                    if(file!=null && File.Exists(file)) {
                        // On the direct path the whole file is read as text, and Norm trims it, so
                        // a trailing newline does not matter. Content such as "english" yields
                        // null and the culture is used instead.
                        if(read==null) v=Norm(File.ReadAllText(file));
                        else { byte[] b=read(file); v=(b!=null && b.Length<=16) ? Norm(Encoding.ASCII.GetString(b)) : null; }
                    }
                } catch {}
                // The assignment caches and returns the value in a single step. Because v is
                // already normalized and FromCulture always returns "cs" or "en", the cache only
                // ever holds one of those two codes. Any exception from reading is swallowed
                // above, so a broken file behaves like a missing one.
                return (lang=(v ?? FromCulture(CultureInfo.CurrentUICulture)));
            }
        }

        /// <summary>
        /// Reading En can trigger the lazy load in Lang on its first use. T calls it on every
        /// lookup.
        /// </summary>
        internal static bool En { get { return Lang=="en"; } }

        /// <summary>
        /// Raised only by Set, and only when the language actually changes. UseFile and UseIo never
        /// raise it.
        /// </summary>
        internal static event Action Changed;

        /// Nastavi jazyk a (pokud se zmenil) zavola Changed. persist=false = volba se neulozi.
        internal static bool Set(string v, bool persist=true) {
            // An invalid code such as "de" or "cs-CZ" returns false and changes nothing at all: no
            // cache update, no write and no event.
            v=Norm(v); if(v==null) return false;
            // Comparing against Lang rather than the raw field forces the stored or culture value
            // to load first, so that setting the same language as the one already saved is not
            // reported as a change. Example: with "en" in the file, Set("EN") gives chg == false.
            bool chg=(v!=Lang);
            // The cache is updated even when the write below fails, so the rest of the process
            // sees the new language either way.
            lang=v;
            // With a writer delegate the code is always written. On the direct path the parent
            // directory is created first and the file is rewritten only when it is missing or
            // holds a different code. Every failure is swallowed, so persist=true does not
            // guarantee the choice was saved. With persist=false or a null path, the choice lasts
            // only until the cache is next cleared.
            if(persist && file!=null) { try { if(write!=null) write(file, Encoding.ASCII.GetBytes(v)); else { Directory.CreateDirectory(Path.GetDirectoryName(file)); if(!File.Exists(file) || Norm(File.ReadAllText(file))!=v) File.WriteAllText(file,v); } } catch {} }
            // Each handler runs in its own try/catch, so one that throws does not stop the
            // handlers after it and does not make Set fail. GetInvocationList takes a snapshot of
            // the handlers, so subscribing or unsubscribing during the loop does not alter this
            // run.
            if(chg && Changed!=null) foreach(Action h in Changed.GetInvocationList()) { try { h(); } catch {} }
            // True means the code was valid and is now the current language. It says nothing about
            // whether it was stored or whether any handler ran.
            return true;
        }

        /// Text aktualniho jazyka; kdyz v nem chybi (en bez prekladu), tak cesky, kdyz text neexistuje, tak klic.
        internal static string T(string key) {
            // Receives the table row: index 0 is Czech and index 1 is English.
            string[] row;
            // A null key would make Dictionary throw, so it is tested first and falls through to
            // the return below.
            if(key!=null && D.TryGetValue(key,out row)) {
                // Choosing the English cell depends on En, which can trigger the lazy load of the
                // language on the first lookup.
                string v = En ? row[1] : row[0];
                // An English cell that is null or empty falls back to Czech. The Czech cell is
                // returned as it is, even if it is empty itself.
                return string.IsNullOrEmpty(v) ? row[0] : v;
            }
            // An unknown key comes back unchanged, so a missing entry shows up on screen as its
            // own key. A null key gives "", so callers never get null. Example: T("no.such")
            // returns "no.such".
            return key ?? "";
        }

        /// Textem klice je {0},{1}… → doplni. Spatny format = text se vrati netknuty.
        internal static string F(string key, params object[] args) {
            // Goes through T, so the same language choice and fallbacks apply. For an unknown key
            // the key text itself becomes the format string.
            string s = T(key);
            // Only FormatException is caught, for a malformed pattern or for placeholders with no
            // matching argument. The text then comes back with its braces unfilled. Example:
            // F("xfer.partial", 10, 20) in English gives "The file did not arrive complete (10 of
            // 20 B)."; called with one argument it returns the raw pattern.
            try { return string.Format(s, args); } catch(FormatException) { return s; }
        }

        /// Text jazyka l, bez ohledu na Lang.
        internal static string In(string l, string key) {
            // Same row layout as T: index 0 is Czech and index 1 is English.
            string[] row;
            // The l parameter is compared exactly with "en" and is not normalized, so "EN" or
            // "en-US" get the Czech text. Like T, an empty English cell falls back to Czech. The
            // cached language is not consulted, so this works before the language is loaded and
            // does not load it.
            if(key!=null && D.TryGetValue(key,out row)) return (l=="en" && !string.IsNullOrEmpty(row[1])) ? row[1] : row[0];
            // The same unknown-key and null-key rules as T: the key itself, or "".
            return key ?? "";
        }

        // --- panel / host -------------------------------------------------------------
        private static void AddHost(Dictionary<string,string[]> d) {
            // Each call adds one key with its Czech text and English text. Key prefixes group the
            // texts by the screen or feature that uses them.
            A(d,"consent.note","Čeká se na potvrzení člověkem u počítače","Waiting for confirmation by the person at the computer");
            A(d,"consent.sess.title","NS Remote – povolit připojení?","NS Remote – allow the connection?");
            A(d,"consent.sess.heading","Povolit připojení k tomuto počítači?","Allow a connection to this computer?");
            // Format pattern for F with two arguments, {0} and {1}. The angle brackets are literal
            // text, not part of the placeholders. Passing fewer than two arguments makes F return
            // the pattern unfilled.
            A(d,"consent.sess.lead","{0} <{1}> se chce připojit k tomuto počítači: uvidí obrazovku a bude ho moct ovládat myší a klávesnicí.","{0} <{1}> wants to connect to this computer: they will see the screen and be able to control it with the mouse and keyboard.");
            A(d,"consent.sess.lead.view","{0} <{1}> se chce připojit k tomuto počítači jen ke sledování: uvidí obrazovku, ovládat ho nebude.","{0} <{1}> wants to connect to this computer to watch only: they will see the screen but will not control it.");

            A(d,"consent.humanonly","Tlačítko musí stisknout člověk u tohoto počítače.","The button must be pressed by the person at this computer.");
            A(d,"consent.pair.lead","{0} <{1}>, který se právě připojil heslem, chce mít k tomuto počítači trvalý přístup – bude se moct připojit kdykoli i bez hesla.","{0} <{1}>, who just connected with a password, wants permanent access to this computer – they will be able to connect at any time, even without a password.");
            A(d,"consent.pair.fp","Kontrolní kód účtu technika: {0}","Technician's account verification code: {0}");
            A(d,"consent.pair.fphint","Když vám ho technik řekne po telefonu, musí se shodovat. Jiný kód = klikněte na Ne.","If the technician reads it to you over the phone, it must match. A different code = click No.");
            A(d,"consent.pair.scam","POZOR: podvodníci se vydávají za banku, policii nebo technickou podporu a chtějí právě tohle.\nPovolte jen člověku nebo firmě, které znáte a důvěřujete. Když si nejste jistí, klikněte na Ne.","WARNING: scammers pretend to be your bank, the police or technical support, and this is exactly what they want.\nAllow this only for a person or company you know and trust. If you are not sure, click No.");
            A(d,"consent.pair.revoke","Přístup jde kdykoli odebrat v NS Remote (karta Tento počítač).","Access can be removed at any time in NS Remote (This computer tab).");
            A(d,"consent.pair.heading","Povolit trvalý přístup k tomuto počítači?","Allow permanent access to this computer?");
            A(d,"consent.ui.acct","Číslo účtu","Account number");
            A(d,"consent.ui.email","E-mail účtu","Account email");
            A(d,"consent.ui.fp","Kontrolní kód účtu","Account verification code");
            A(d,"consent.ui.tech","Technik","Technician");
            A(d,"consent.ui.techfp","Kontrolní kód účtu technika","Technician's account verification code");
            // Pattern with a single {0}. The value is inserted as given, so any formatting of the
            // time has to happen before F is called.
            A(d,"consent.ui.left","Zbývá {0} – potom se to bere jako Ne.","Time left: {0} – after that, it counts as No.");
            A(d,"consent.ui.yes","Ano","Yes");
            A(d,"consent.ui.no","Ne","No");
            A(d,"consent.claim.title","NS Remote – přiřadit tento počítač k účtu?","NS Remote – assign this computer to an account?");
            A(d,"consent.claim.nokey","Počítač jde přiřadit jen s klíčem účtu. Nastavte si záchranný kód a schvalte toto zařízení, pak to zkuste znovu.","The computer can only be assigned with the account key. Set up a recovery code and approve this device, then try again.");
            A(d,"consent.claim.badkey","Klíč účtu je neplatný, počítač nebyl přiřazen.","The account key is invalid, the computer was not assigned.");
            // The waiting time appears as fixed text in both languages rather than as a
            // placeholder, so changing it means editing both strings.
            A(d,"consent.claim.cooldown","K tomuto počítači je nebo byl před chvílí někdo připojený heslem. Přiřazení k účtu je proto zablokované ještě 10 minut po konci připojení (platí i po restartu). Zkuste to za chvíli.","Someone is or was connected to this computer with a password a moment ago. Assigning it to an account is therefore blocked for another 10 minutes after the connection ends (this also applies after a restart). Try again in a while.");
            A(d,"consent.claim.busy","Na tomto počítači už čeká jiné přiřazení na potvrzení.","Another assignment is already waiting for confirmation on this computer.");
            A(d,"consent.claim.notconfirmed","Přiřazení nebylo potvrzeno na tomto počítači. Potvrdit ho musí člověk u počítače v okně NS Remote.","The assignment was not confirmed on this computer. It must be confirmed by the person at the computer in the NS Remote window.");
            A(d,"consent.claim.paused","Přiřazení k účtu bylo před chvílí odmítnuto nebo nepotvrzeno.","Assignment to an account was declined or not confirmed a moment ago.");
            // Paired with the key without ".wait" above. This variant needs one argument, inserted
            // as the number of minutes.
            A(d,"consent.claim.paused.wait","Přiřazení k účtu bylo před chvílí odmítnuto nebo nepotvrzeno. Další pokus jde až za {0} min (platí i po restartu).","Assignment to an account was declined or not confirmed a moment ago. You can try again in {0} min (this also applies after a restart).");
            A(d,"consent.claim.keymismatch","Klíč neodpovídá účtu – přiřazení zastaveno","The key does not match the account – assignment stopped");
            A(d,"consent.claim.srvtimeout","Server teď nejde ověřit, zkuste přiřazení za chvíli.","The server cannot be verified right now, try the assignment again in a while.");
            A(d,"consent.claim.srvoffline","Počítač teď není připojený k serveru NS Remote, takže klíč účtu nejde ověřit. Zkuste přiřazení za chvíli.","The computer is not connected to the NS Remote server right now, so the account key cannot be verified. Try the assignment again in a while.");
            A(d,"consent.claim.srvunverified","Server nepotvrdil, že klíč patří tomuto účtu – přiřazení zastaveno. Zkuste to za chvíli, případně aktualizujte NS Remote.","The server did not confirm that the key belongs to this account – assignment stopped. Try again in a while, or update NS Remote.");
            A(d,"consent.claim.locallimit","Příliš mnoho pokusů o přiřazení k účtu.","Too many attempts to assign this computer to an account.");
            A(d,"consent.claim.locallimit.wait","Příliš mnoho pokusů o přiřazení k účtu. Další pokus jde až za {0} min.","Too many attempts to assign this computer to an account. You can try again in {0} min.");
            A(d,"consent.claim.checkhint","Potvrďte jen tehdy, když kontrolní kód odpovídá kódu ve vašem účtu (Nastavení účtu → Kontrolní kód). Pokud jste o přiřazení nežádali, klikněte na Ne.","Confirm only if the verification code matches the code in your account (Account settings → Verification code). If you did not ask for this assignment, click No.");
            A(d,"consent.claim.notyours","Pokud číslo účtu není vaše, klikněte na Ne.","If the account number is not yours, click No.");
            // Literal "\n" escapes put a line break inside the text. The two placeholders fill the
            // first line, and the second line is fixed warning text.
            A(d,"consent.claim.owner","POZOR: Počítač už patří jinému účtu (účet č. {0}, kontrolní kód {1}).\nPotvrzením ho převedete na jiný účet. Dosavadní majitel a všichni, kterým dal přístup, o přístup přijdou.","WARNING: This computer already belongs to another account (account no. {0}, verification code {1}).\nConfirming will transfer it to a different account. The current owner and everyone they gave access to will lose access.");
            // Two arguments in order: {0} goes into the first slot and {1} into the second.
            // Swapping them changes which value is shown as previous and which as new.
            A(d,"consent.claim.akchanged","POZOR: Klíč účtu se změnil (dosavadní kontrolní kód {0}, nový {1}).\nTo se stane jen po obnově účtu záchranným kódem. Když jste nic takového nedělali, klikněte na Ne.","WARNING: The account key has changed (previous verification code {0}, new {1}).\nThis only happens after the account is restored with a recovery code. If you did not do anything like that, click No.");
            A(d,"consent.claim.question","Přiřadit tento počítač k účtu č. {0}?","Assign this computer to account no. {0}?");
            A(d,"consent.claim.acctline",">>>  ČÍSLO ÚČTU:  {0}  <<<",">>>  ACCOUNT NUMBER:  {0}  <<<");
            A(d,"consent.claim.email","E-mail účtu: {0}","Account email: {0}");
            A(d,"consent.claim.noemail","Účet č. {0} – e-mail se nepodařilo ověřit.\nPOZOR: Nevíme, komu účet patří. Pokud nemáte jistotu, že číslo účtu i kontrolní kód jsou vaše, klikněte na Ne.","Account no. {0} – the email could not be verified.\nWARNING: We do not know who this account belongs to. If you are not sure that both the account number and the verification code are yours, click No.");
            A(d,"consent.claim.fp","Kontrolní kód účtu: {0}","Account verification code: {0}");
            A(d,"consent.claim.you","Potvrďte jen tehdy, když jste u počítače vy a účet je váš.","Confirm only if you are the one at the computer and the account is yours.");
            A(d,"consent.claim.remote","K počítači je právě někdo připojený na dálku.","Someone is connected to this computer remotely right now.");
            A(d,"consent.claim.ownerrights","Majitel účtu se pak bude moct připojit kdykoli bez hesla a dávat přístup dalším.","The account owner will then be able to connect at any time without a password and give access to others.");
            A(d,"consent.claim.scam","Podvodníci se vydávají za banku, policii nebo technickou podporu a chtějí právě tohle. Když vás k tomu někdo navádí po telefonu, klikněte na Ne.","Scammers pretend to be your bank, the police or technical support, and this is exactly what they want. If someone is talking you into this over the phone, click No.");
            A(d,"host.claim.ownerchanged","Majitel počítače se mezitím změnil. Zkuste přiřazení znovu.","The computer's owner changed in the meantime. Try the assignment again.");
            A(d,"host.pair.title","NS Remote – povolit trvalý přístup?","NS Remote – allow permanent access?");
            A(d,"host.access.title","NS Remote – kdo má přístup k tomuto počítači","NS Remote – who has access to this computer");
            A(d,"host.access.col.what","Přístup","Access");
            A(d,"host.access.col.acct","Číslo účtu","Account no.");
            A(d,"host.access.col.fp","Kontrolní kód","Verification code");
            A(d,"host.access.col.added","Přidáno","Added");
            A(d,"host.access.col.until","Platí do","Valid until");
            A(d,"host.access.unknown","neznámo","unknown");
            A(d,"host.access.none","K tomuto počítači zatím nikdo nemá trvalý přístup.","Nobody has permanent access to this computer yet.");
            A(d,"host.access.note","Toto jsou všechny trvalé přístupy, které tento počítač sám ověřil. Když tu vidíte přístup, který jste nedali (nebo s nedávným datem, které neznáte), odeberte ho v NS Remote (karta Tento počítač).","These are all the permanent accesses that this computer has verified itself. If you see access here that you did not give (or with a recent date you do not recognize), remove it in NS Remote (This computer tab).");
            A(d,"host.close","Zavřít","Close");
            // Not display text but a .NET custom date/time format pattern chosen per language,
            // meant for use with the DateTime formatting methods. Passing it to F would return it
            // unchanged, since it has no placeholders.
            A(d,"host.fmt.datetime","d. M. yyyy H:mm","M/d/yyyy h:mm tt");
            // Date-only counterpart of the pattern above. An empty English cell here would make
            // English dates use the Czech pattern, through the fallback in T.
            A(d,"host.fmt.date","d. M. yyyy","M/d/yyyy");
            A(d,"trust.row.owner","Majitel (přiřazení na tomto PC)","Owner (assigned on this PC)");
            A(d,"trust.row.pair","Trvalý přístup (potvrzený na tomto počítači)","Permanent access (confirmed on this computer)");
            A(d,"trust.row.pinold","Trvalý přístup (starší záznam)","Permanent access (older record)");
            A(d,"trust.row.org","Organizace č. {0}","Organization no. {0}");
            A(d,"trust.row.org.view","Organizace č. {0} (jen sledování)","Organization no. {0} (view only)");
            A(d,"trust.row.share","Sdílení od majitele","Shared by the owner");
            A(d,"trust.row.share.view","Sdílení od majitele (jen sledování)","Shared by the owner (view only)");
            A(d,"trust.row.legacy","Přechodný (z doby před aktualizací)","Temporary (from before the update)");
            A(d,"banner.title","NS Remote – počítač je ovládán","NS Remote – this computer is being controlled");
            A(d,"banner.name","NS Remote – počítač je ovládán na dálku","NS Remote – this computer is being controlled remotely");
            A(d,"banner.end","Ukončit","End");
            A(d,"banner.report","Nahlásit zneužití","Report abuse");
            A(d,"banner.report.title","Nahlásit zneužití?","Report abuse?");
            A(d,"banner.report.text","Připojení se okamžitě ukončí a účet toho, kdo se připojil, prověříme.\nPodvodníci se obvykle vydávají za banku, policii nebo technickou podporu.","The connection will end immediately and we will investigate the account of whoever connected.\nScammers usually pretend to be your bank, the police or technical support.");
            A(d,"banner.show.tip","Zobrazit pruh NS Remote","Show the NS Remote bar");
            A(d,"banner.who.code","{0} (kód {1})","{0} (code {1})");
            A(d,"banner.left","(zbývá {0})","({0} left)");
            A(d,"banner.tab","Ovládáno","Being controlled");
            A(d,"banner.tab.ai","Ovládá AI","AI in control");
            A(d,"banner.tab.blocked","Vstup vypnut","Input off");
            A(d,"banner.tab.name","Zobrazit pruh NS Remote (počítač je ovládán na dálku)","Show the NS Remote bar (this computer is being controlled remotely)");
            A(d,"banner.arrow","Schovat pruh","Hide the bar");
            A(d,"banner.arrow.locked","Pruh teď nejde schovat – zobrazuje důležité upozornění.","The bar cannot be hidden right now – it is showing an important notice.");
            A(d,"banner.arrow.blocked","Při vypnuté myši a klávesnici pruh schovat nejde.","The bar cannot be hidden while the mouse and keyboard are turned off.");
            A(d,"ai.name.default","AI asistent","AI assistant");
            A(d,"ai.line.ai","Počítač ovládá přes AI asistenta ({0}): {1}","Controlled remotely through an AI assistant ({0}) by: {1}");
            A(d,"ai.line.ai.blocked","Myš a klávesnice jsou vypnuté – počítač ovládá přes AI asistenta ({0}): {1}","Mouse and keyboard are turned off – controlled remotely through an AI assistant ({0}) by: {1}");
            A(d,"ai.line","Počítač ovládá: {0}","Controlled remotely by: {0}");
            A(d,"ai.line.blocked","Myš a klávesnice jsou vypnuté – ovládá: {0}","Mouse and keyboard are turned off – controlled remotely by: {0}");
            A(d,"ai.second","Obraz této obrazovky vidí AI asistent technika. Ukončit = konec připojení, AI se sama nevrátí.","The technician's AI assistant can see this screen. End = end of the connection, the AI will not come back on its own.");
            A(d,"chat.title","NS Remote – zprávy: {0}","NS Remote – messages: {0}");
            A(d,"chat.send","Odeslat","Send");
            A(d,"chat.me","Já","Me");
            A(d,"host.err.pairedonly","Tato akce jde jen s trvalým přístupem k počítači.","This action is only available with permanent access to the computer.");
            A(d,"host.err.sas","Ctrl+Alt+Del jde poslat jen na počítač s dokončenou instalací NS Remote.","Ctrl+Alt+Del can only be sent to a computer with a completed NS Remote installation.");
            A(d,"host.info.shutdown","Počítač se vypíná.","The computer is shutting down.");
            A(d,"host.err.shutdown","Vypnutí se nepodařilo spustit.","Could not start the shutdown.");
            A(d,"host.err.restart","Restart se nepodařilo spustit.","Could not start the restart.");
            A(d,"host.err.restart.why","Restart se nepodařilo spustit: {0}","Could not start the restart: {0}");
            A(d,"host.err.dir.denied","K této složce nemáte přístup.","You do not have access to this folder.");
            A(d,"host.err.dir.open","Složku nejde otevřít.","The folder cannot be opened.");
            A(d,"host.err.file.big","Soubor je větší než 2 GB.","The file is larger than 2 GB.");
            A(d,"host.err.file.denied","K tomuto souboru nemáte přístup.","You do not have access to this file.");
            A(d,"host.err.file.gone","Soubor už neexistuje.","The file no longer exists.");
            A(d,"host.err.file.dl","Soubor nejde stáhnout.","The file cannot be downloaded.");
            // These texts are short lowercase fragments, in both languages, unlike most entries in
            // this table.
            A(d,"host.err.file.longer","soubor delsi nez ohlaseno","file longer than announced");
            A(d,"host.err.file.toobig","soubor je moc velky","file is too large");
            A(d,"host.err.file.save","Soubor nejde uložit: {0}","The file cannot be saved: {0}");
            A(d,"host.shutdown.reason","NS Remote: vypnutí na dálku","NS Remote: remote shutdown");
            A(d,"host.restart.reason","NS Remote: restart na dálku","NS Remote: remote restart");
            A(d,"xfer.locked","Počítač je zamčený – soubory jsou dostupné až po odemčení uživatelem.","The computer is locked – files are available only after the user unlocks it.");
            A(d,"xfer.nouser","Na počítači teď není nikdo přihlášený – soubory jsou dostupné až po přihlášení uživatele.","Nobody is signed in to the computer right now – files are available only after a user signs in.");
            A(d,"xfer.badpath","Neplatná cesta.","Invalid path.");
            A(d,"xfer.netpath","Síťové cesty nejsou povolené.","Network paths are not allowed.");
            A(d,"xfer.netdrive","Síťové disky nejsou povolené.","Network drives are not allowed.");
            A(d,"xfer.desktop","Plocha","Desktop");
            A(d,"xfer.documents","Dokumenty","Documents");
            A(d,"xfer.downloads","Stažené soubory","Downloads");
            A(d,"xfer.nospace","Na disku vzdáleného počítače není dost místa.","There is not enough space on the remote computer's disk.");
            A(d,"xfer.denied","K tomuto souboru nebo složce nemáte přístup.","You do not have access to this file or folder.");
            A(d,"xfer.notfound","Soubor nebo složka neexistuje.","The file or folder does not exist.");
            A(d,"xfer.inuse","Soubor je používaný nebo nejde zapsat: {0}","The file is in use or cannot be written: {0}");
            A(d,"xfer.failed","Přenos se nepovedl.","The transfer failed.");
            A(d,"xfer.badname","Neplatné jméno souboru.","Invalid file name.");
            A(d,"xfer.badsize","Neplatná velikost.","Invalid size.");
            A(d,"xfer.lockedmid","Počítač se zamkl – přenos se zastavil a po odemčení může pokračovat.","The computer was locked – the transfer stopped and can continue after it is unlocked.");
            A(d,"xfer.longer","Soubor je delší, než bylo ohlášeno.","The file is longer than announced.");
            // Two placeholders in this order: the bytes received first, then the expected total,
            // matching the sentence in both languages.
            A(d,"xfer.partial","Soubor nedorazil celý ({0} z {1} B).","The file did not arrive complete ({0} of {1} B).");
            A(d,"xfer.notopen","Soubor není otevřený.","The file is not open.");
            A(d,"xfer.incomplete","Soubor nedorazil celý.","The file did not arrive complete.");
            A(d,"xfer.nosum","Vzdálený počítač neposlal kontrolní součet – soubor nelze ověřit.","The remote computer did not send a checksum – the file cannot be verified.");
            A(d,"xfer.badsum","Kontrolní součet nesouhlasí – soubor se poškodil, stáhněte ho znovu.","The checksum does not match – the file is damaged, download it again.");
            A(d,"xfer.notours","Soubor není ve složce NS Remote.","The file is not in the NS Remote folder.");
            A(d,"xfer.otherconn","Soubor patří jinému připojení.","The file belongs to a different session.");
            A(d,"xfer.gone","Soubor už není k dispozici.","The file is no longer available.");
            A(d,"svc.displayname","NS Remote – vzdálený přístup","NS Remote – remote access");
            // The same company and product name appear in both columns, so they read the same
            // whatever language is chosen.
            A(d,"svc.description","NS Remote (PelroLia): vzdálené ovládání tohoto počítače včetně oken s oprávněním správce a přihlašovací obrazovky.","NS Remote (PelroLia): remote control of this computer, including windows with administrator rights and the sign-in screen.");
            A(d,"svc.installfail","Instalaci se nepodařilo dokončit. NS Remote funguje, ale ne na přihlašovací obrazovce. Zkuste to znovu tlačítkem Dokončit instalaci.","The installation could not be completed. NS Remote works, but not on the sign-in screen. Try again with the Finish installation button.");
            A(d,"svc.restart","Windows mají službu NS Remote rozpracovanou z dřívější instalace. Restartujte počítač a pak v NS Remote klikněte na Dokončit instalaci.","Windows still has the NS Remote service half-installed from an earlier installation. Restart the computer, then click Finish installation in NS Remote.");
            A(d,"host.quit.old","Vzdálený přístup se při ukončení nevypne – NS Remote na pozadí má ještě starší verzi ({0}) a čeká na aktualizaci. Připojit se k tomuto počítači půjde dál.\n\nUkončit NS Remote i tak?","Remote access will not be turned off when you quit – NS Remote in the background still has an older version ({0}) and is waiting for an update. It will still be possible to connect to this computer.\n\nQuit NS Remote anyway?");
            A(d,"host.quit.old.tray","Vzdálený přístup se při ukončení nevypne – NS Remote na pozadí má ještě starší verzi ({0}) a čeká na aktualizaci. Připojit se k tomuto počítači půjde dál.\n\nAktualizaci hned dokončíte v kartě Tento počítač tlačítkem Dokončit aktualizaci, přístup vypnete zaškrtávátkem Povolit vzdálené připojení. Ukončit NS Remote i tak?","Remote access will not be turned off when you quit – NS Remote in the background still has an older version ({0}) and is waiting for an update. It will still be possible to connect to this computer.\n\nYou can finish the update right away in the This computer tab with the Finish update button, and turn off access with the Allow remote connections checkbox. Quit NS Remote anyway?");
            A(d,"host.quit.fail.tray","Vzdálený přístup se nepodařilo vypnout – NS Remote na pozadí neodpovídá. Připojit se k tomuto počítači může jít dál.\n\nVypnout ho jde v kartě Tento počítač (Povolit vzdálené připojení). Ukončit NS Remote i tak?","Remote access could not be turned off – NS Remote in the background is not responding. It may still be possible to connect to this computer.\n\nYou can turn it off in the This computer tab (Allow remote connections). Quit NS Remote anyway?");
            A(d,"host.quit.fail","Vzdálený přístup se nepodařilo vypnout – NS Remote na pozadí neodpovídá. Připojit se k tomuto počítači půjde dál. Ukončit i tak?","Remote access could not be turned off – NS Remote in the background is not responding. It will still be possible to connect to this computer. Quit anyway?");
            A(d,"host.tabs.title","NS Remote – připojení","NS Remote – sessions");
            A(d,"host.tabs.close","Ukončit připojení","End session");
            A(d,"ai.bridge.oldclient","Starý MCP konektor – v NS Remote → AI asistent vytvořte připojení znovu.","Old MCP connector – create the connection again in NS Remote → AI assistant.");
            A(d,"ai.bridge.badhello","Neplatný začátek spojení.","Invalid start of connection.");
            A(d,"ai.bridge.badtoken","Neplatný token AI asistenta. Vytvořte nový v NS Remote → AI asistent.","Invalid AI assistant token. Create a new one in NS Remote → AI assistant.");
            A(d,"ai.bridge.badmsg","Neplatná zpráva.","Invalid message.");
            A(d,"ai.bridge.badop","Neznámá operace.","Unknown operation.");
            A(d,"ai.bridge.busy","Příliš mnoho požadavků najednou.","Too many requests at once.");
            A(d,"ai.bridge.noapp","Panel NS Remote není otevřený.","The NS Remote panel is not open.");
            A(d,"ai.bridge.error","Chyba.","Error.");
        }

        /// <summary>
        /// Called second in Build. Its keys take precedence over any identical key added later in
        /// AddHost.
        /// </summary>
        private static void AddSetup(Dictionary<string,string[]> d) {
            A(d,"setup.prog.stop","Ukončuji běžící NS Remote…","Closing the running NS Remote…");
            A(d,"setup.prog.copy","Kopíruji program…","Copying the program…");
            A(d,"setup.prog.extract","Rozbaluji součásti…","Extracting components…");
            A(d,"setup.prog.shortcuts","Vytvářím zástupce…","Creating shortcuts…");
            A(d,"setup.prog.register","Registruji v Aplikacích a funkcích…","Registering in Apps & features…");
            A(d,"setup.prog.done","Hotovo.","Done.");
            A(d,"setup.prog.prep","Připravuji…","Preparing…");
            A(d,"setup.prog.finishing","Dokončuji instalaci…","Finishing the installation…");
            A(d,"setup.shortcut.desc","NS Remote – vzdálená plocha PelroLia","NS Remote – PelroLia remote desktop");
            A(d,"setup.newer","Na počítači je novější verze NS Remote ({0}). Starší verzi nelze nainstalovat.","A newer version of NS Remote ({0}) is already on this computer. An older version cannot be installed.");
            A(d,"setup.un.ask","Opravdu odinstalovat NS Remote z tohoto počítače?","Do you really want to uninstall NS Remote from this computer?");
            // Starts with two line breaks in both languages, so it reads as a separate paragraph
            // when appended to other text. The escapes are part of the stored value.
            A(d,"setup.un.uac","\n\nWindows se pak zeptá, jestli může Windows PowerShell provést změny – to je odebrání NS Remote. Klikněte na Ano.","\n\nWindows will then ask whether Windows PowerShell may make changes – that is the removal of NS Remote. Click Yes.");
            A(d,"setup.un.keep","Ponechat seznam počítačů připojovaných přes VPN pro případnou novou instalaci?\n(Počítače ve vašem účtu NS Remote zůstanou v účtu tak jako tak.)","Keep the list of computers connected via VPN for a possible new installation?\n(Computers in your NS Remote account stay in the account either way.)");
            A(d,"setup.un.svcfail","NS Remote se nepodařilo odinstalovat: Windows nedostal svolení k odebrání služby NS Remote, takže se nic neodebralo. Zkuste to znovu a ve Windows klikněte na Ano.","NS Remote could not be uninstalled: Windows did not get permission to remove the NS Remote service, so nothing was removed. Try again and click Yes in Windows.");
            A(d,"setup.un.done","NS Remote byl odinstalován.","NS Remote has been uninstalled.");
            // Also starts with "\n\n", and has a single {0} in both languages.
            A(d,"setup.un.idleft","\n\nVe složce {0} zůstala identita tohoto počítače (ID, kontrolní kód a seznam trvalých přístupů), aby měl počítač po nové instalaci NS Remote stejné ID a stejné přístupy. Bez NS Remote se přes ni nikdo nepřipojí. Pokud ji nechcete, složku smažte (Windows se zeptá na svolení správce).","\n\nThe identity of this computer (ID, verification code and list of permanent access) remains in the folder {0}, so that the computer has the same ID and the same access after NS Remote is installed again. Without NS Remote, no one can connect through it. If you don't want it, delete the folder (Windows will ask for admin permission).");

            // The single {0} sits at a different position in each language, which is why the whole
            // sentence is a pattern rather than a concatenation of pieces.
            A(d,"setup.title","Instalace NS Remote {0}","NS Remote {0} Setup");
            A(d,"setup.btn.back","< Zpět","< Back");
            A(d,"setup.btn.back.acc","Zpět","Back");
            A(d,"setup.btn.next","Další >","Next >");
            A(d,"setup.btn.cancel","Zrušit","Cancel");
            A(d,"setup.btn.install","Instalovat","Install");
            A(d,"setup.btn.run","Spustit","Run");
            A(d,"setup.btn.finish","Dokončit","Finish");
            A(d,"setup.btn.finishanyway","Dokončit i tak","Finish anyway");
            A(d,"setup.btn.retry","Zkusit znovu","Try again");
            // The setup.t.N and setup.s.N keys end in the same digits 0 to 4, pairing each title
            // with its subtitle.
            A(d,"setup.t.0","Vítejte","Welcome");
            A(d,"setup.t.1","Licenční smlouva","License agreement");
            A(d,"setup.t.2","Volby instalace","Installation options");
            A(d,"setup.t.3","Instalace","Installing");
            A(d,"setup.t.4","Dokončeno","Completed");
            A(d,"setup.s.0","Průvodce vás provede instalací NS Remote.","This wizard will guide you through installing NS Remote.");
            A(d,"setup.s.1","Pro pokračování je nutný souhlas s licenční smlouvou.","You must accept the license agreement to continue.");
            A(d,"setup.s.2","Zvolte, jak a kam se má NS Remote nainstalovat.","Choose how and where NS Remote should be installed.");
            A(d,"setup.s.3","Chvíli strpení, NS Remote se instaluje.","Please wait, NS Remote is being installed.");
            A(d,"setup.s.4","Instalace proběhla úspěšně.","Installation completed successfully.");
            A(d,"setup.welcome","Vítejte v průvodci instalací NS Remote.\n\nNS Remote je vzdálená plocha od PelroLia. Z tohoto počítače se s ní připojíte k dalším počítačům: uvidíte jejich obrazovku a uslyšíte jejich zvuk, můžete je ovládat myší i klávesnicí, sdílí se schránka a jde přenášet soubory.\n\nStejně tak se může někdo připojit k tomuto počítači a pomoci vám – ale jen ten, komu sdělíte ID a heslo z okna NS Remote, nebo komu trvalý přístup sami povolíte. Připojení k tomuto počítači můžete kdykoli vypnout.\n\nInstalace trvá několik sekund. Na konci se Windows zeptá, jestli může Windows PowerShell provést změny – to je instalace NS Remote, klikněte na Ano. Jen tak půjde tento počítač ovládat i na přihlašovací obrazovce a po restartu.\n\nPokračujte tlačítkem Další.","Welcome to the NS Remote setup wizard.\n\nNS Remote is remote desktop software from PelroLia. From this computer you can use it to connect to other computers: you will see their screen and hear their sound, you can control them with the mouse and keyboard, the clipboard is shared and you can transfer files.\n\nIn the same way, someone can connect to this computer and help you – but only a person you give the ID and password from the NS Remote window to, or a person you grant permanent access to yourself. You can turn off connections to this computer at any time.\n\nInstallation takes a few seconds. At the end, Windows will ask whether Windows PowerShell may make changes – that is the installation of NS Remote, click Yes. Only then can this computer also be controlled on the sign-in screen and after a restart.\n\nClick Next to continue.");
            A(d,"setup.lic.lead","Před instalací si přečtěte licenční smlouvu.","Please read the license agreement before installing.");
            // Describes a Czech-only license text in both columns. The table itself holds no
            // license text.
            A(d,"setup.lic.czonly","Licenční smlouva je k dispozici jen v češtině. Závazné je české znění; anglický překlad pro informaci je na našem webu.","The license agreement is available in Czech only. The Czech version is binding; an English translation for information is on our website.");
            A(d,"setup.lic.web","Licenční smlouva na webu","License agreement on the web");
            A(d,"setup.lic.op","Obchodní podmínky","Terms and conditions");
            A(d,"setup.lic.gdpr","Zásady ochrany osobních údajů","Privacy policy");
            A(d,"setup.lic.agree","Souhlasím s podmínkami licenční smlouvy","I accept the terms of the license agreement");
            A(d,"setup.lic.disagree","Nesouhlasím","I do not accept");
            A(d,"setup.opt.lead","Jak chcete NS Remote používat?","How do you want to use NS Remote?");
            A(d,"setup.opt.install","Nainstalovat (doporučeno): aktualizuje se sám, zástupce a záznam v Aplikacích","Install (recommended): updates itself, shortcut and entry in Apps");
            A(d,"setup.opt.run","Jen jednou spustit bez instalace","Run without installing (this time only)");
            A(d,"setup.opt.more","Další volby","More options");
            A(d,"setup.opt.desk","Vytvořit zástupce na ploše","Create a desktop shortcut");
            A(d,"setup.opt.menu","Vytvořit zástupce v nabídce Start","Create a Start menu shortcut");
            A(d,"setup.opt.auto","Spouštět NS Remote po přihlášení do Windows","Start NS Remote when signing in to Windows");
            A(d,"setup.opt.where","Umístění: {0}","Location: {0}");
            A(d,"setup.opt.uac","Po kliknutí na Instalovat se Windows zeptá, jestli může Windows PowerShell provést změny – to je instalace NS Remote. Klikněte na Ano (NS Remote pak pomůže i na přihlašovací obrazovce a po restartu).","After you click Install, Windows will ask whether Windows PowerShell may make changes – that is the installation of NS Remote. Click Yes (NS Remote can then also help on the sign-in screen and after a restart).");
            A(d,"setup.done.text","NS Remote je nainstalovaný.\n\nK jinému počítači se připojíte přes jeho ID a heslo (vidí je člověk u toho počítače v okně NS Remote). Když se přihlásíte k účtu NS Remote, budete mít své počítače po ruce a připojíte se jedním kliknutím.\n\nID a heslo tohoto počítače najdete v okně NS Remote v části Tento počítač. Odinstalovat ho můžete v Nastavení → Aplikace.","NS Remote is installed.\n\nYou connect to another computer using its ID and password (the person at that computer sees them in the NS Remote window). When you sign in to your NS Remote account, your computers are at hand and you connect with one click.\n\nYou will find the ID and password of this computer in the NS Remote window under This computer. You can uninstall it in Settings → Apps.");
            A(d,"setup.done.launch","Spustit NS Remote","Start NS Remote");
            A(d,"setup.retry.wait","Čekám na svolení ve Windows (okno „Windows PowerShell“ – to je instalace NS Remote, klikněte na Ano)…","Waiting for permission in Windows (the “Windows PowerShell” window – that is the installation of NS Remote, click Yes)…");
            A(d,"setup.stuck.title","Je potřeba restartovat počítač","The computer needs to be restarted");
            A(d,"setup.stuck.sub","Windows dokončí odebrání staré služby až po restartu.","Windows will finish removing the old service only after a restart.");
            // Another text that begins with "\n\n", with the paragraph break stored in both cells.
            A(d,"setup.stuck.more","\n\nNS Remote do té doby funguje, jen ne na přihlašovací obrazovce, po odhlášení a v oknech, která vyžadují oprávnění správce.","\n\nUntil then, NS Remote works, but not on the sign-in screen, after signing out, or in windows that require admin rights.");
            A(d,"setup.nosvc.title","Instalace je skoro hotová","The installation is almost complete");
            A(d,"setup.nosvc.sub","Chybí ještě vaše svolení ve Windows.","Your permission in Windows is still missing.");
            A(d,"setup.nosvc.text","Bez vašeho svolení ve Windows nebude NS Remote fungovat na přihlašovací obrazovce, po restartu ani v oknech, která vyžadují oprávnění správce. K jiným počítačům se připojíte normálně.\n\nKlikněte na Zkusit znovu: Windows se zeptá, jestli může Windows PowerShell provést změny – to je instalace NS Remote, klikněte na Ano. Dokončit to jde i později v okně NS Remote v části Tento počítač (Dokončit instalaci).","Without your permission in Windows, NS Remote will not work on the sign-in screen, after a restart, or in windows that require admin rights. You can connect to other computers as usual.\n\nClick Try again: Windows will ask whether Windows PowerShell may make changes – that is the installation of NS Remote, click Yes. You can also finish this later in the NS Remote window under This computer (Finish installation).");
            A(d,"setup.oldsvc.title","Služba se neaktualizovala","The service was not updated");
            A(d,"setup.oldsvc.sub","Chybí vaše svolení ve Windows.","Your permission in Windows is missing.");
            A(d,"setup.oldsvc.text","Službu NS Remote se nepodařilo aktualizovat. Dál běží předchozí verze – připojení k tomuto počítači, přihlašovací obrazovka i návrat po restartu fungují jako dřív. Služba se za chvíli aktualizuje sama (obvykle do hodiny).\n\nHned to uděláte tlačítkem Zkusit znovu: Windows se zeptá, jestli může Windows PowerShell provést změny – to je aktualizace NS Remote, klikněte na Ano.","The NS Remote service could not be updated. The previous version keeps running – connections to this computer, the sign-in screen and reconnecting after a restart work as before. The service will update itself shortly (usually within an hour).\n\nTo do it right away, click Try again: Windows will ask whether Windows PowerShell may make changes – that is the update of NS Remote, click Yes.");
            A(d,"setup.err.install","Instalace se nepovedla:\n{0}","The installation failed:\n{0}");

            A(d,"app.err.start","NS Remote se nepodařilo spustit:\n{0}","NS Remote could not be started:\n{0}");
            A(d,"app.err.install","Instalace NS Remote se nepovedla:\n{0}","The NS Remote installation failed:\n{0}");
            A(d,"tray.open","Otevřít NS Remote","Open NS Remote");
            A(d,"tray.update","Zkontrolovat aktualizace","Check for updates");
            A(d,"tray.access","Kdo má přístup k tomuto počítači…","Who has access to this computer…");
            A(d,"tray.quit","Ukončit NS Remote","Quit NS Remote");
            A(d,"tray.hint","NS Remote běží dál u hodin (ve Windows 11 pod šipkou ^). Úplně ho ukončíte pravým tlačítkem na ikoně → Ukončit.","NS Remote keeps running next to the clock (in Windows 11 under the ^ arrow). To quit it completely, right-click the icon → Quit NS Remote.");
            // Pattern with one {0} that forms the ending of the question.
            A(d,"tray.quit.ask","Ukončit NS Remote? Potom {0}.","Quit NS Remote? Then {0}.");
            // The value is just a word with a space on each side. T returns it exactly, because
            // only a null or empty cell triggers the fallback; trimming it would glue the
            // neighbouring words together.
            A(d,"tray.quit.and"," a "," and ");
            // Has its own {0}, separate from the one in "tray.quit.ask", so it needs its own F
            // call.
            A(d,"tray.quit.sessions","zavřou se otevřená připojení ({0})","open sessions will be closed ({0})");
            A(d,"tray.quit.svc","vzdálený přístup k tomuto počítači se vypne: nikdo se nepřipojí přes ID a heslo ani trvalým přístupem, dokud NS Remote znovu nespustíte nebo se počítač nerestartuje (NS Remote se spouští i po přihlášení do Windows)","remote access to this computer will be turned off: no one will be able to connect with the ID and password or with permanent access until you start NS Remote again or the computer restarts (NS Remote also starts when you sign in to Windows)");
            A(d,"tray.quit.app","k tomuto počítači se nikdo nepřipojí, dokud NS Remote znovu nespustíte","no one will be able to connect to this computer until you start NS Remote again");
            A(d,"tray.quit.appauto","k tomuto počítači se nikdo nepřipojí, dokud NS Remote znovu nespustíte (spouští se i po přihlášení do Windows)","no one will be able to connect to this computer until you start NS Remote again (it also starts when you sign in to Windows)");
            A(d,"app.webview2","NS Remote potřebuje doplněk Windows od Microsoftu (WebView2), který tu chybí.\nOtevřít stránku, kde si ho stáhnete?","NS Remote needs a Windows component from Microsoft (WebView2), which is missing on this computer.\nOpen the page where you can download it?");
            A(d,"app.notices.err","Přehled licencí třetích stran se nepodařilo načíst.","The third-party license overview could not be loaded.");
            A(d,"app.logs.err","Logy se nepodařilo uložit na plochu: {0}","The logs could not be saved to the desktop: {0}");
            A(d,"app.quit.portable","Ukončit NS Remote? Zavřou se i otevřená připojení ({0}).","Quit NS Remote? Open sessions will also be closed ({0}).");
            A(d,"app.fwd.gone","Cílové připojení už není otevřené.","The target session is no longer open.");
            A(d,"oidc.done","Přihlášení je hotové, vraťte se do NS Remote.","Signing in is done, you can return to NS Remote.");

            A(d,"upd.portable","Bez instalace se NS Remote neaktualizuje – nainstalujte ho.","NS Remote does not update without installation – please install it.");
            A(d,"upd.latest","Máte nejnovější verzi {0}.","You have the latest version, {0}.");
            A(d,"upd.waits","Aktualizace počká, až skončí připojení.","The update will wait until the session ends.");
            A(d,"upd.ask","Aktualizace na {0} ukončí probíhající připojení. Pokračovat?","Updating to {0} will end the current session. Continue?");
            A(d,"upd.checkerr","Kontrola aktualizace se nepovedla ({0}).","Checking for updates failed ({0}).");
            // Lowercase Czech without diacritics, the same style as the other "upd.apply" entries
            // below.
            A(d,"upd.apply.portable","v rezimu bez instalace se aktualizace neinstaluji - nainstalujte NS Remote","updates are not installed when running without installation - please install NS Remote");
            A(d,"upd.apply.badsig","neplatny podpis","invalid signature");
            A(d,"upd.apply.sigfail","podpis aktualizace nesedi - neinstaluji","the update signature does not match - not installing");
            A(d,"upd.apply.notnewer","aktualizace neni novejsi verze","the update is not a newer version");
            A(d,"upd.apply.swap","vymena souboru selhala: {0}","replacing the file failed: {0}");

            // One placeholder, inserted into the parentheses after "error" in both languages.
            A(d,"lib.harden","Nepodařilo se omezit hledání knihoven (chyba {0}).","Could not restrict the library search (error {0}).");
            A(d,"lib.adddir","Nepodařilo se přidat složku knihoven {0} (chyba {1}).","Could not add the library folder {0} (error {1}).");
            // The single {0} takes a whole clause. The "lib.cfg.*" entries below read as clauses
            // that fit this slot.
            A(d,"lib.cfg","Ve složce, ze které se spouští, {0}. Z bezpečnostních důvodů se NS Remote takto nespustí – soubor smažte nebo NS Remote spusťte z jiné složky.","In the folder NS Remote is started from, {0}. For security reasons NS Remote will not start this way – delete the file or start NS Remote from a different folder.");
            // A clause with its own {0}; one F call can fill it and a second F call can place the
            // result into "lib.cfg".
            A(d,"lib.cfg.file","vedle programu leží soubor {0}","there is a file {0} next to the program");
            A(d,"lib.cfg.cfg","program má konfigurační soubor {0}","the program has a configuration file {0}");
            A(d,"lib.cfg.path","konfigurace mění složky pro hledání knihoven (privatePath)","the configuration changes the folders searched for libraries (privatePath)");
            A(d,"lib.cfg.dm","konfigurace nastavuje vlastní správce domény (appDomainManager)","the configuration sets its own domain manager (appDomainManager)");
            A(d,"lib.otherinst","Knihovnu {0} právě používá jiné okno NS Remote (starší verze). Zavřete jiné okno NS Remote a spusťte NS Remote znovu.","The library {0} is being used by another NS Remote window (an older version). Close the other NS Remote window and start NS Remote again.");
            A(d,"lib.check","Knihovna {0} neprošla kontrolou: {1}","The library {0} failed the check: {1}");
            A(d,"lib.differs","Knihovna {0} se liší od té, kterou nese NS Remote","The library {0} differs from the one included with NS Remote");
            A(d,"lib.missing","Chybí knihovna {0}.","The library {0} is missing.");
            A(d,"lib.differs2","Knihovna {0} se liší od té, kterou nese NS Remote. Zavřete jiné okno NS Remote a spusťte znovu.","The library {0} differs from the one included with NS Remote. Close any other NS Remote window and start it again.");
            A(d,"lib.loadfail","Knihovnu {0} se nepodařilo načíst (chyba {1}).","The library {0} could not be loaded (error {1}).");
            A(d,"lib.planted","Ve složce, ze které se spouští, leží cizí knihovna {0} ({1}). Z bezpečnostních důvodů se NS Remote takto nespustí – soubor smažte nebo NS Remote spusťte z jiné složky.","The folder NS Remote is started from contains a foreign library {0} ({1}). For security reasons NS Remote will not start this way – delete the file or start NS Remote from a different folder.");
            A(d,"lib.why.name","neplatné jméno žádosti","invalid request name");
            A(d,"lib.why.notnet","soubor není sestavení .NET","the file is not a .NET assembly");
            A(d,"lib.why.othername","jiné jméno sestavení ({0})","different assembly name ({0})");
            A(d,"lib.why.sig","cizí podpis (token {0})","foreign signature (token {0})");
            A(d,"lib.why.none","žádný","none");
            A(d,"lib.why.key","žádost o jiný klíč ({0})","request for a different key ({0})");
            // Two arguments: the found value goes into {0} and the expected value into {1}, in
            // that order in both languages.
            A(d,"lib.why.ver","jiná verze {0} (čeká se {1})","different version {0} (expected {1})");
            A(d,"lib.why.culture","jiná kultura ({0})","different culture ({0})");

            // Two placeholders: {0} inside the sentence and {1} after the colon.
            A(d,"elev.dir","Složka {0} nemá bezpečná oprávnění: {1}","The folder {0} does not have secure permissions: {1}");
            A(d,"elev.stg","Složka pro instalaci nemá bezpečná oprávnění: {0}","The installation folder does not have secure permissions: {0}");
            A(d,"elev.copy","Kopie instalačního souboru nemá bezpečná oprávnění: {0}","The copy of the installation file does not have secure permissions: {0}");
            A(d,"elev.old","Instalační soubor má verzi {0}, na počítači je {1}. Starší verzi nelze nainstalovat.","The installation file has version {0}, this computer has {1}. An older version cannot be installed.");
            A(d,"elev.nosig","Instalační soubor nemá platný podpis ({0}).","The installation file does not have a valid signature ({0}).");
            A(d,"elev.signer","Instalační soubor nepodepsala PelroLia s.r.o. ({0}).","The installation file was not signed by PelroLia s.r.o. ({0}).");
            A(d,"elev.stop","Starou službu NS Remote se nepodařilo zastavit, soubor {0} pořád používá jiný proces. Zkuste instalaci znovu, případně po restartu počítače.","The old NS Remote service could not be stopped, the file {0} is still used by another process. Try the installation again, or after restarting the computer.");
            // Last entry of the table. Nothing checks that every key has both languages; T and In
            // alone supply the Czech fallback for an empty English cell.
            A(d,"elev.fail","Službu NS Remote se nepodařilo nainstalovat: {0}","The NS Remote service could not be installed: {0}");
        }

        /// <summary>
        /// Collects keys that A met a second time while building the table, in the order they were
        /// met. It stays empty if no key repeats. Static field initializers run in textual order,
        /// so this list exists before D's initializer calls Build; declared after D, the first
        /// repeat would hit a null list during initialization.
        /// </summary>
        internal static readonly List<string> Duplicates = new List<string>();
        /// <summary>
        /// Built once when the class is initialized, before any static member that reads it is
        /// used. T, In, F and All all read this same instance.
        /// </summary>
        private static readonly Dictionary<string,string[]> D = Build();
    }
}
