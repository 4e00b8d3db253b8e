namespace Galveno;

/// <summary>
/// Declared from most to least urgent.
/// </summary>
internal enum Priority
{
    KnownExploited,
    ActionNeeded,
    Review,
}

internal enum ScanStage
{
    Computer,
    Firewall,
    WindowsUpdates,
    AppUpdates,
    ExploitationData,
    AppVulnerabilities,
    Antivirus,
    FileSharing,
    Dependencies,
}
