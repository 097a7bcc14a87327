/*
 * Process-wide hooks for the UI-thread control and for file read, write, secure and check
 * operations. The defaults accept any path and write through DataDirWin.WriteAtomic with its flag
 * false; RunHelper replaces all of them with checked data-directory versions.
 */
using System;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace TeltaRio
{
    static partial class Program
    {
        internal static Control UiHost;
        internal static Func<string, byte[]> HostRead;
        internal static Action<string> HostSecure;
        internal static Func<string, bool> HostFileOk = _ => true;
        /// <summary>
        /// Callers write files only through this delegate, so the write mode is chosen at one place
        /// for the whole process.
        /// </summary>
        internal static Action<string, byte[]> HostWrite = (p, b) => DataDirWin.WriteAtomic(p, b, false);
    }
}
