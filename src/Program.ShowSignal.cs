/*
 * Declares the named auto-reset event a later panel launch sets to ask the running instance to
 * show its panel; Run creates it and a background thread waits on it.
 */
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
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
        static System.Threading.EventWaitHandle showSignal;
    }
}
