namespace ZalviRel.Core.Storage.Transfer;

/// <summary>
/// A file the Library refused in a push, and why — the transport has the file and byte counts, but
/// only the Library knows "the payload did not hash to what the manifest announced". The session
/// carries these so the wizard shows a Blocked step that actually explains the failure rather than
/// a generic "something went wrong".
///
/// Pure Core so the session, which speaks only abstractions, can refer to a failure without
/// depending on the Server project the Library call ran in.
/// </summary>
public sealed record ShootingTransferFailure(string FileName, string Message);
