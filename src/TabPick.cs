/*
 * Pure helpers for tab handling: choosing the tab to select after a removal, pruning dead entries,
 * and deciding whether a control may be activated.
 */
using System;
using System.Collections.Generic;

namespace TeltaRio
{
    // Jádro výběru a aktivace tabu, bez WinForms.
    internal static class TabPick
    {
        // Nejdřív vlevo od odebraného tabu, teprve pak vpravo.
        internal static int AfterRemove(int removedAt, IList<bool> usable)
        {
            if (usable == null || usable.Count == 0) return -1;
            // from is the slot just left of the removed index, clamped to the list. Example:
            // removedAt 2 with usable false,true,false,true returns 1, while removedAt 0 checks
            // index 0 first. No usable tab gives -1.
            int from = Math.Max(0, Math.Min(removedAt, usable.Count) - 1);
            for (int i = from; i >= 0; i--) if (usable[i]) return i;
            for (int i = from + 1; i < usable.Count; i++) if (usable[i]) return i;
            return -1;
        }

        internal static int Prune<T>(List<T> list, Func<T, bool> dead)
        {
            return list != null ? list.RemoveAll(x => dead(x)) : 0;
        }

        internal static bool CanActivate(bool disposed, bool closing, bool visible,
            bool enabled, bool canSelect, bool minimized)
        {
            return !disposed && !closing && visible && enabled && canSelect && !minimized;
        }
    }
}
