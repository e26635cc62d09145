/*
 * Bundles a success flag and message with old and new root strings.
 */
namespace LauncherAvalonia;

/// <summary>
/// Being a record, equality compares all four values.
/// </summary>
public sealed record DataMigrationResult(bool Success, string Message, string OldRoot, string NewRoot);
