// Classes these files name under their plain name that FensaFen.Util carries from FensaFen.Core.
global using FileFns = FensaFen.Core.FileFns;
global using HttpFileInfo = FensaFen.Core.HttpFileInfo;
