using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TeltaRio
{
    internal static partial class P2PFirewall
    {
        /// <summary>
        /// Pravidlo zaklada instalace i sluzba (New-NetFirewallRule -Name 'TeltaRio-P2P-UDP-In').
        /// COM rozhrani firewallu ho zna pod jmenem, ktere PowerShell nazyva DisplayName.
        /// </summary>
        internal const string RuleName = "NS Remote – přímé spojení";

        /// <summary>
        /// Stav pravidla z Windows Firewallu (HNetCfg.FwPolicy2, pozdni vazba); cokoli, co nejde
        /// zjistit, je Unknown a poznamku k duvodu nepridava.
        /// </summary>
        static State ProbeWindows()
        {
            object pol = null, rules = null, rule = null;
            try
            {
                Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (t == null) return State.Unknown;
                pol = Activator.CreateInstance(t);
                int current = Convert.ToInt32(Get(pol, "CurrentProfileTypes"));
                rules = Get(pol, "Rules");
                // Item vyhodi, kdyz pravidlo neexistuje.
                try { rule = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, rules, new object[] { RuleName }); }
                catch { rule = null; }
                bool found = rule != null;
                bool enabled = found && Convert.ToBoolean(Get(rule, "Enabled"));
                string app = found ? Get(rule, "ApplicationName") as string : null;
                int profiles = found ? Convert.ToInt32(Get(rule, "Profiles")) : 0;
                string self;
                using (Process p = Process.GetCurrentProcess()) self = p.MainModule.FileName;
                return Decide(self, ExpectedProgram(), found, enabled, app, profiles, current);
            }
            catch { return State.Unknown; }
            finally
            {
                foreach (object o in new[] { rule, rules, pol })
                    if (o != null && Marshal.IsComObject(o)) try { Marshal.ReleaseComObject(o); } catch { }
            }
        }
    }
}
