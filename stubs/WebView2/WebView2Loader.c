/* Stand-in for WebView2Loader.dll, used only under Mono where Windows is absent: the WebView2
 * stand-in has no loader to call, so this library is empty. The exe carries it as the payload
 * lib.WebView2Loader.dll, which the start writes out, checks and loads like the real one. */
