// Classes that FensaFen.Util's callers use under their plain name and that FensaFen.Core holds in
// the same shape: the callers are pointed at Core's copy.
global using HttpFileInfo = FensaFen.Core.HttpFileInfo;
