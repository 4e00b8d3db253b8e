/*
 * Gathers Windows security state by running fixed Windows PowerShell scripts that print compressed
 * JSON. WindowsPowerShell.ReadJsonAsync reads that JSON into the requested types, each under its
 * own timeout and the caller's cancellation token. It covers firewall profiles, pending Windows
 * updates, Microsoft Defender status and the SMB 1 server setting. It also decides from processor
 * count and memory whether the deep assessment can run.
 */
namespace Galveno;

internal static class WindowsChecks
{
    /// <summary>
    /// Describes the thresholds DeepAvailable tests: at least 2 processors and 2 GiB, that is
    /// 2147483648 bytes, where the UL suffix keeps the product from overflowing int.
    /// </summary>
    public const string DeepRequirement = "2 logical processors and 2 GiB of memory available to the app";

    /// <summary>
    /// This uses the installed physical memory, as .NET Framework reports no GC memory limit.
    /// </summary>
    public static bool DeepAvailable =>
        Environment.ProcessorCount >= 2 &&
        new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory >= 2UL * 1024 * 1024 * 1024;

    /// <summary>
    /// Each value is turned into text in the script so enum settings arrive as names, and the array
    /// is passed through -InputObject so even a single profile serializes as a JSON array.
    /// </summary>
    public static Task<FirewallProfile[]> FirewallAsync(CancellationToken cancellation) =>
        WindowsPowerShell.ReadJsonAsync<FirewallProfile[]>(
            """
            $profiles = @(Get-NetFirewallProfile -PolicyStore ActiveStore | ForEach-Object {
                @{ Name = "$($_.Name)"; Enabled = "$($_.Enabled)"; DefaultInboundAction = "$($_.DefaultInboundAction)" }
            })
            ConvertTo-Json -InputObject $profiles -Compress
            """,
            TimeSpan.FromSeconds(25), cancellation);

    /// <summary>
    /// Searches online for uninstalled, unhidden software updates in one category. CVE and KB
    /// identifiers are filtered by pattern so malformed values are dropped, and -Depth 5 keeps the
    /// nested lists from being cut short. Its three-minute timeout is the longest here.
    /// </summary>
    public static Task<UpdateSearch> UpdatesAsync(CancellationToken cancellation) =>
        WindowsPowerShell.ReadJsonAsync<UpdateSearch>(
            """
            $session = New-Object -ComObject Microsoft.Update.Session
            $session.ClientApplicationID = 'GALVENO'
            $searcher = $session.CreateUpdateSearcher()
            $searcher.CanAutomaticallyUpgradeService = $false
            $searcher.Online = $true
            $query = "IsInstalled=0 and IsHidden=0 and Type='Software' and CategoryIDs contains '0fa1201d-4330-4fa8-8ae9-b877473b6441'"
            $search = $searcher.Search($query)
            $updates = @(foreach ($item in $search.Updates) {
                $cves = @($item.CveIDs | Where-Object { $_ -match '^CVE-\d{4}-\d{4,}$' })
                @{
                    Title = [string]$item.Title
                    Kbs = @($item.KBArticleIDs | Where-Object { $_ -match '^\d{4,10}$' })
                    Cves = $cves
                }
            })
            ConvertTo-Json -InputObject @{ Result = [int]$search.ResultCode; Updates = $updates } -Depth 5 -Compress
            """,
            TimeSpan.FromMinutes(3), cancellation);

    /// <summary>
    /// The script throws when no status comes back, rather than printing empty output.
    /// </summary>
    public static Task<DefenderStatus> DefenderAsync(CancellationToken cancellation) =>
        WindowsPowerShell.ReadJsonAsync<DefenderStatus>(
            """
            $status = Get-MpComputerStatus
            if ($null -eq $status) { throw 'Microsoft Defender status is unavailable.' }
            $status | Select-Object AntivirusEnabled,RealTimeProtectionEnabled,AMRunningMode | ConvertTo-Json -Compress
            """,
            TimeSpan.FromSeconds(25), cancellation);

    /// <summary>
    /// Only the SMB 1 protocol setting is selected and returned.
    /// </summary>
    public static Task<SmbStatus> SmbAsync(CancellationToken cancellation) =>
        WindowsPowerShell.ReadJsonAsync<SmbStatus>(
            """
            $status = Get-SmbServerConfiguration
            if ($null -eq $status) { throw 'SMB server configuration is unavailable.' }
            $status | Select-Object EnableSMB1Protocol | ConvertTo-Json -Compress
            """,
            TimeSpan.FromSeconds(25), cancellation);
}

/// <summary>
/// Property names match the ones DefenderAsync's script selects, so the JSON maps onto this record.
/// </summary>
internal sealed record DefenderStatus(bool AntivirusEnabled, bool RealTimeProtectionEnabled, string? AMRunningMode);

internal sealed record SmbStatus(bool EnableSMB1Protocol);
