// Classes that the DTE helper uses under their plain name from the classic FensaFen.Util and that
// FensaFen.Core holds in the same shape: the callers are pointed at Core's copy.
global using FileFns = FensaFen.Core.FileFns;
