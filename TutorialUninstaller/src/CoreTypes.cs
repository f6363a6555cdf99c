// Classes the uninstaller uses under their plain name that FensaFen.Core holds: the caller is
// pointed at Core's copy.
global using FileFns = FensaFen.Core.FileFns;
