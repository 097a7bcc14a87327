/* Stand-in for nsrp2p.dll (libdatachannel's C API: src/Rtc.cs), used only under Mono where
 * Windows is absent; the exe carries it as the payload lib.nsrp2p.dll and
 * stubs/win32/dllmap.config points the imports here. Only the functions Rtc.cs imports. The
 * logger starts, so the engine counts as loaded, but no peer connection can be made: every call
 * answers RTC_ERR_NOT_AVAIL, and a session stays on the relay. */
#define RTC_ERR_NOT_AVAIL -3

void rtcInitLogger(int level, void *cb) { }
void rtcPreload(void) { }
int rtcCreatePeerConnection(const void *config) { return RTC_ERR_NOT_AVAIL; }
int rtcClosePeerConnection(int pc) { return RTC_ERR_NOT_AVAIL; }
int rtcDeletePeerConnection(int pc) { return RTC_ERR_NOT_AVAIL; }
int rtcSetLocalCandidateCallback(int pc, void *cb) { return RTC_ERR_NOT_AVAIL; }
int rtcSetStateChangeCallback(int pc, void *cb) { return RTC_ERR_NOT_AVAIL; }
int rtcSetGatheringStateChangeCallback(int pc, void *cb) { return RTC_ERR_NOT_AVAIL; }
int rtcSetLocalDescription(int pc, const char *type) { return RTC_ERR_NOT_AVAIL; }
int rtcSetRemoteDescription(int pc, const char *sdp, const char *type) { return RTC_ERR_NOT_AVAIL; }
int rtcAddRemoteCandidate(int pc, const char *cand, const char *mid) { return RTC_ERR_NOT_AVAIL; }
int rtcGetLocalDescription(int pc, char *buf, int size) { return RTC_ERR_NOT_AVAIL; }
int rtcGetSelectedCandidatePair(int pc, char *local, int ls, char *remote, int rs) { return RTC_ERR_NOT_AVAIL; }
int rtcCreateDataChannelEx(int pc, const char *label, const void *init) { return RTC_ERR_NOT_AVAIL; }
int rtcSetOpenCallback(int id, void *cb) { return RTC_ERR_NOT_AVAIL; }
int rtcSetClosedCallback(int id, void *cb) { return RTC_ERR_NOT_AVAIL; }
int rtcSetErrorCallback(int id, void *cb) { return RTC_ERR_NOT_AVAIL; }
int rtcSetMessageCallback(int id, void *cb) { return RTC_ERR_NOT_AVAIL; }
int rtcSendMessage(int id, const char *data, int size) { return RTC_ERR_NOT_AVAIL; }
int rtcClose(int id) { return RTC_ERR_NOT_AVAIL; }
int rtcDelete(int id) { return RTC_ERR_NOT_AVAIL; }
int rtcGetBufferedAmount(int id) { return RTC_ERR_NOT_AVAIL; }
