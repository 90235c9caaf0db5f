namespace FenvaRa.Native;

/// <summary>
/// Total is null when the server sends no Content-Length.
/// </summary>
internal record UpdateTransfer(long Received, long? Total);
