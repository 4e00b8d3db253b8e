using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Xml.XPath;

namespace Galveno;

/// <summary>
/// Records where an app's installed version was read from, or why not.
/// </summary>
internal enum AppVersionSource
{
    Executable,
    PathCopy,
    ExecutableUnavailable,
    ConflictingExecutables,
}
