// FileFns is FensaFen.Core's class (taken from 056 until FensaFen.Core builds, see the project
// file); callers in the classic line name it through an alias. Its FensaFenException is this one.
global using FensaFenException = FensaFen.Util.FensaFenException;
