/*
 * Lists the four possible origins, or failure states, of an app's reported version.
 */
namespace Galveno;

internal enum AppVersionSource
{
    Executable,
    PathCopy,
    ExecutableUnavailable,
    ConflictingExecutables,
}
