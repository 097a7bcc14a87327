using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TeltaRio
{
    /// <summary>
    /// Ochrana souhlasového dialogu přes nízkoúrovňové hooky myši a klávesnice. Vstup na dálku
    /// (vložený přes SendInput, příznak INJECTED) se během dotazu zahodí, jen u dotazu, který smí
    /// potvrdit i technik (remoteGuarded), projde a zaznamená se, odkud přišel poslední stisk.
    /// Volá se z UI vlákna, jehož smyčka zpráv hooky obsluhuje.
    /// </summary>
    internal static class LocalInput
    {
        const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
        const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
        const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207, WM_XBUTTONDOWN = 0x020B;
        const int LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x01;

        // delegáty v polích, aby je GC nesebral, dokud hooky žijí
        static readonly KeyHook.HookProc keyProc = KeyProc, mouseProc = MouseProc;
        static IntPtr keyHook, mouseHook;
        static volatile bool remoteOk;
        static int pairSource;

        /// <summary>0 = nezjištěno, 1 = místně (u počítače), 2 = na dálku (vložený vstup).</summary>
        internal static int PairSource => pairSource;
        internal static void ResetPairSource() => pairSource = 0;

        /// <summary>
        /// on = hooky zapnout, jinak vypnout. remoteGuarded = vstup na dálku smí dialog potvrdit,
        /// jen se hlídá jeho zdroj; bez něj se vložený vstup zahazuje. Nepovedený hook hodí výjimku.
        /// </summary>
        internal static void Guard(bool on, bool remoteGuarded)
        {
            remoteOk = on && remoteGuarded;
            if (!on)
            {
                if (keyHook != IntPtr.Zero) { KeyHook.UnhookWindowsHookEx(keyHook); keyHook = IntPtr.Zero; }
                if (mouseHook != IntPtr.Zero) { KeyHook.UnhookWindowsHookEx(mouseHook); mouseHook = IntPtr.Zero; }
                return;
            }
            IntPtr mod = KeyHook.GetModuleHandle(null);
            if (keyHook == IntPtr.Zero) keyHook = KeyHook.SetWindowsHookEx(WH_KEYBOARD_LL, keyProc, mod, 0);
            if (keyHook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (mouseHook == IntPtr.Zero) mouseHook = KeyHook.SetWindowsHookEx(WH_MOUSE_LL, mouseProc, mod, 0);
            if (mouseHook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // KBDLLHOOKSTRUCT: vkCode, scanCode, flags (posun 8)
        static IntPtr KeyProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                int msg = wParam.ToInt32();
                if (Drop((Marshal.ReadInt32(lParam, 8) & LLKHF_INJECTED) != 0, msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)) return (IntPtr)1;
            }
            return KeyHook.CallNextHookEx(keyHook, nCode, wParam, lParam);
        }

        // MSLLHOOKSTRUCT: pt (8 B), mouseData, flags (posun 12)
        static IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                int msg = wParam.ToInt32();
                bool press = msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN || msg == WM_MBUTTONDOWN || msg == WM_XBUTTONDOWN;
                if (Drop((Marshal.ReadInt32(lParam, 12) & LLMHF_INJECTED) != 0, press)) return (IntPtr)1;
            }
            return KeyHook.CallNextHookEx(mouseHook, nCode, wParam, lParam);
        }

        /// <summary>Vrací true, když se událost má zahodit.</summary>
        static bool Drop(bool injected, bool press)
        {
            if (!remoteOk) return injected;
            if (press) pairSource = injected ? 2 : 1;
            return false;
        }
    }
}
