/*
 * Enumerates two managed association groups, Images and Archives, with Images as the default value
 * 0.
 */
namespace LauncherAvalonia.Platform;

public enum ManagedAssociationGroup
{
    Images,
    Archives
}
