/*
 * Gives one SID an access mask by appending an allow entry to a binary security descriptor's DACL,
 * and returns the re-serialized descriptor, or null if an existing allow entry already covers the
 * mask.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TeltaRio
{
    /// <summary>Do DACL pripise povoleni pro sid, neni-li tam uz povoleni s celou maskou: vraci novy descriptor, jinak null.</summary>
    internal static class PanelDacl
    {
        internal const int ProcessQueryLimited = 0x1000;
        internal const int TokenQuery = 0x8;
        internal static byte[] DaclWithAllow(byte[] sd, SecurityIdentifier sid, int mask)
        {
            var d = new RawSecurityDescriptor(sd, 0);
            var dacl = d.DiscretionaryAcl ?? new RawAcl(GenericAcl.AclRevision, 1);
            for (int i = 0; i < dacl.Count; i++)
            {
                var ace = dacl[i] as CommonAce;
                // All requested bits must be present: mask 0x1000 is covered by an entry holding
                // 0x1008, but not by one holding only 0x8.
                if (ace != null && ace.AceQualifier == AceQualifier.AccessAllowed && ace.SecurityIdentifier == sid && (ace.AccessMask & mask) == mask)
                    return null;
            }
            dacl.InsertAce(dacl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, mask, sid, false, null));
            // The output keeps only the DACL, so owner, group and SACL are dropped, and a
            // descriptor with no DACL ends up with one holding just the new entry.
            var o = new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent | ControlFlags.SelfRelative, null, null, null, dacl);
            var b = new byte[o.BinaryLength]; o.GetBinaryForm(b, 0);
            return b;
        }
    }
}
