using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace TeltaRio {
  /// Device self+hw binding.
  internal static class DevRegister {
    // v1: the signature covers only the public key.
    internal const string SigV1 = "teltario-register-v1|";

    // v2: the signature covers the public key and the hardware id.
    internal const string SigV2 = "teltario-register-v2|";

    internal const double BusyIdRetrySeconds = 600d;

    /// Registration body: "portable":true is sent only for the portable
    /// build, "ephemeral" only together with it.
    internal static Dictionary<string, object> Body(string pub, string hw, bool portable,
        Func<string, string> sign, string name, string os, bool ephemeral = false) {
      // The portable build blanks hw, so it always falls back to the v1 signature.
      if (portable) hw = "";               // portable build never sends one
      // Only a 64-character hw is signed and sent; any other value signs v1 and sends "" as hw.
      bool sendHw = hw != null && hw.Length == 64;
      // The "|" separator keeps the key and the hardware id apart inside the signed text.
      string sig = sendHw ? sign(SigV2 + pub + "|" + hw) : sign(SigV1 + pub);
      var body = new Dictionary<string, object> {
        { "pubkey", pub }, { "sig", sig },
        { "name", name }, { "os", os }, { "hw", sendHw ? hw : "" },
      };
      if (portable) body["portable"] = true;
      if (portable && ephemeral) body["ephemeral"] = true;
      return body;
    }

    internal sealed class Failed : Exception {
      internal readonly int Status;
      internal Failed(int status)
        : base("registrace selhala (" + status + ")") { Status = status; }
    }

    /// HTTP status of a registration failure; a transport exception or a
    /// timeout has no status -> 0, anything else -> -1.
    internal static int StatusOf(Exception e) {
      var f = e as Failed;
      if (f != null) return f.Status;
      // Status 0 groups transport errors and timeouts, which ContinueWithKnownId treats as
      // retryable.
      if (e is HttpRequestException || e is TaskCanceledException) return 0;
      return -1;
    }

    /// Close reasons where the ID may have been issued to another public
    /// key and must be deleted: identity not found or signature invalid.
    internal static bool ForgetId(string closeWhy) {
      return closeWhy == "unknown" || closeWhy == "sig";
    }

    /// How long the waiter may sleep after a registration failure, or null
    /// = generic delay.
    internal static double? RetryDelaySeconds(int status) {
      // Example: 409 waits 600 seconds (ten minutes); every other status uses the caller's generic
      // delay.
      return status == 409 ? (double?)BusyIdRetrySeconds : null;
    }

    /// True = keep the remembered ID and try registration again: transport
    /// failure, 429 or a server error.
    internal static bool ContinueWithKnownId(string deviceId, int status) {
      // The ID is kept only if it has exactly 9 characters; any other ID is dropped whatever the
      // status.
      if (deviceId == null || deviceId.Length != 9) return false;
      return status == 0 || status == 429 || (status >= 500 && status <= 599);
    }
  }
}
