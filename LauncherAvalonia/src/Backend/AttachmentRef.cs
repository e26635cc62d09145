namespace LauncherAvalonia.Backend;

/// <summary>
/// Pointer to a stored attachment blob, identified by its hash and size.
/// </summary>
/// <param name="Hash">Hash of the payload.</param>
/// <param name="Size">Byte length of the payload.</param>
public sealed record AttachmentRef(string Hash, long Size);
