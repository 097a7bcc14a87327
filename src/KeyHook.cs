/*
 * Installs a global low-level keyboard hook and, for each key event, asks `target` for a sender
 * based on the current foreground window. If a sender comes back, the key was not injected and it
 * maps to a code name, the code and a down/up flag go to the sender. The hook then returns
 * non-zero, so the key never reaches local applications. Otherwise the event passes on to the next
 * hook. Code names come from a scan-code table for plain keys and a switch for extended keys, and
 * `CodeOf` exposes the same mapping for converting back.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TeltaRio
{
    /// <summary>Nízkoúrovňový hook klávesnice: když target pro okno v popředí vrátí
    /// obsluhu, klávesa se předá jako kód a lokálně se spolkne.</summary>
    internal sealed class KeyHook : IDisposable
    {
        /// <summary>
        /// Hook type for the low-level keyboard hook passed to SetWindowsHookEx.
        /// </summary>
        private const int WH_KEYBOARD_LL = 13;
        /// <summary>
        /// Only these two messages count as releases; every other message, including WM_KEYDOWN and
        /// WM_SYSKEYDOWN, is treated as a press.
        /// </summary>
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYUP = 0x0105;
        private const uint LLKHF_EXTENDED = 0x01;
        /// <summary>
        /// Set on events produced by SendInput or similar; such events are always passed through to
        /// the next hook and never forwarded.
        /// </summary>
        private const uint LLKHF_INJECTED = 0x10;

        internal delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Sequential layout mirrors the native structure that lParam points to, so PtrToStructure
        /// reads it correctly; the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public IntPtr extra;
        }

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")]
        internal static extern IntPtr CallNextHookEx(IntPtr h, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetModuleHandle(string name);

        /// <summary>
        /// Indexed by the low byte of the scan code for non-extended keys; built once when the type
        /// is initialised.
        /// </summary>
        private static readonly string[] Base = BuildBase();
        private readonly HookProc proc;
        /// <summary>
        /// Called on every hook event with the foreground window handle; a null result leaves the
        /// key to the local system.
        /// </summary>
        private readonly Func<IntPtr, Action<string, bool>> target;
        private IntPtr hook;

        internal KeyHook(Func<IntPtr, Action<string, bool>> target)
        {
            this.target = target;
            // delegát držím v poli, aby ho GC nesebral, dokud hook žije
            proc = Callback;
            // Thread id 0 makes the hook global, and the main module supplies the module handle.
            // If SetWindowsHookEx fails, `hook` stays zero and Active reports false.
            using (ProcessModule m = Process.GetCurrentProcess().MainModule)
                hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(m.ModuleName), 0);
        }

        internal bool Active
        {
            get { return hook != IntPtr.Zero; }
        }

        private IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode means the event must go straight to CallNextHookEx without being
            // processed.
            if (nCode >= 0)
            {
                Action<string, bool> send = target(GetForegroundWindow());
                if (send != null)
                {
                    var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                    if ((k.flags & LLKHF_INJECTED) == 0)
                    {
                        string code = Code(k);
                        if (code != null)
                        {
                            int msg = wParam.ToInt32();
                            bool down = msg != WM_KEYUP && msg != WM_SYSKEYUP;
                            send(code, down);
                            // A non-zero return stops the key from reaching later hooks and the
                            // focused window, so it is handled only remotely.
                            return new IntPtr(1);
                        }
                    }
                }
            }
            return CallNextHookEx(hook, nCode, wParam, lParam);
        }

        /// <summary>Kódy kláves podle scan kódu (bez příznaku extended).</summary>
        private static string[] BuildBase()
        {
            // 96 slots cover scan codes 0 to 95. Slots never assigned stay null, so an unmapped
            // scan code yields no code rather than a wrong one; for example, 84 and 85 are null.
            var t = new string[96];
            t[1] = "Escape";
            for (int i = 0; i < 9; i++)
                t[2 + i] = "Digit" + (i + 1);
            t[11] = "Digit0";
            t[12] = "Minus";
            t[13] = "Equal";
            t[14] = "Backspace";
            t[15] = "Tab";
            const string row1 = "QWERTYUIOP";
            for (int i = 0; i < row1.Length; i++)
                t[16 + i] = "Key" + row1[i];
            t[26] = "BracketLeft";
            t[27] = "BracketRight";
            t[28] = "Enter";
            t[29] = "ControlLeft";
            const string row2 = "ASDFGHJKL";
            // Row two starts at scan code 30, so 30 gives KeyA and 38 gives KeyL.
            for (int i = 0; i < row2.Length; i++)
                t[30 + i] = "Key" + row2[i];
            t[39] = "Semicolon";
            t[40] = "Quote";
            t[41] = "Backquote";
            t[42] = "ShiftLeft";
            t[43] = "Backslash";
            const string row3 = "ZXCVBNM";
            for (int i = 0; i < row3.Length; i++)
                t[44 + i] = "Key" + row3[i];
            t[51] = "Comma";
            t[52] = "Period";
            t[53] = "Slash";
            t[54] = "ShiftRight";
            t[55] = "NumpadMultiply";
            t[56] = "AltLeft";
            t[57] = "Space";
            t[58] = "CapsLock";
            // F1 to F10 fill 59 to 68. F11 and F12 are not contiguous with them and are set
            // separately at 87 and 88.
            for (int i = 0; i < 10; i++)
                t[59 + i] = "F" + (i + 1);
            t[71] = "Numpad7";
            t[72] = "Numpad8";
            t[73] = "Numpad9";
            t[74] = "NumpadSubtract";
            t[75] = "Numpad4";
            t[76] = "Numpad5";
            t[77] = "Numpad6";
            t[78] = "NumpadAdd";
            t[79] = "Numpad1";
            t[80] = "Numpad2";
            t[81] = "Numpad3";
            t[82] = "Numpad0";
            t[83] = "NumpadDecimal";
            t[86] = "IntlBackslash";
            t[87] = "F11";
            t[88] = "F12";
            return t;
        }

        /// <summary>Kod klavesy pro scan kod (Input ho tim prevadi zpet).</summary>
        internal static string CodeOf(uint scan, bool ext) => Code(new KBDLLHOOKSTRUCT { scanCode = scan, flags = ext ? LLKHF_EXTENDED : 0 });

        /// <summary>
        /// The checks run in a fixed order. Pause and PrintScreen are excluded first, then NumLock
        /// is matched by virtual key regardless of its scan code. Scan codes with bit 0x200 set
        /// give no code. Only after these does the low byte choose between the extended switch and
        /// the base table. For example, scan 72 with the extended flag gives ArrowUp, and without
        /// it gives Numpad8.
        /// </summary>
        private static string Code(KBDLLHOOKSTRUCT k)
        {
            // Pause a PrintScreen se nepředávají
            if (k.vkCode == 0x13 || k.vkCode == 0x2C)
                return null;
            if (k.vkCode == 0x90)
                return "NumLock";
            if ((k.scanCode & 0x200) != 0)
                return null;
            // Only the low byte selects the key, so higher bits other than 0x200 do not change the
            // result.
            uint sc = k.scanCode & 0xFF;
            if ((k.flags & LLKHF_EXTENDED) != 0)
            {
                switch (sc)
                {
                    case 28: return "NumpadEnter";
                    case 29: return "ControlRight";
                    case 53: return "NumpadDivide";
                    case 54: return "ShiftRight";
                    case 56: return "AltRight";
                    case 71: return "Home";
                    case 72: return "ArrowUp";
                    case 73: return "PageUp";
                    case 75: return "ArrowLeft";
                    case 77: return "ArrowRight";
                    case 79: return "End";
                    case 80: return "ArrowDown";
                    case 81: return "PageDown";
                    case 82: return "Insert";
                    case 83: return "Delete";
                    case 91: return "MetaLeft";
                    case 92: return "MetaRight";
                    case 93: return "ContextMenu";
                    default: return null;
                }
            }
            // Keeps the table lookup in range; a scan code of 96 or above gives null.
            if (sc >= Base.Length)
                return null;
            return Base[sc];
        }

        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose do nothing.
            if (hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
        }
    }
}
