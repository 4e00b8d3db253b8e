/*
 * Builds the findings table in a DataGridView from a grouped snapshot. Load turns findings with an
 * app into one group row per app, with those findings as its children, and turns findings without
 * an app into standalone rows. RefreshRows rebuilds every grid row from that snapshot on each
 * change, applying the sort column, the developer-mode filter and the set of expanded apps. It
 * then restores selection and scroll and raises RowsRefreshed. Header clicks, cell clicks and
 * Enter/Space only change state through SortBy and Toggle, which then call RefreshRows.
 */
namespace Galveno;

/// <summary>
///     Presenta los hallazgos de forma unificada: cada app con su lista de
///     riesgos vigentes y, debajo, los avisos relacionados agrupados por app.
/// </summary>
internal sealed class FindingsList
{
    /// <summary>
    /// App registrations whose children are shown. They are keyed by registration, not row, so
    /// expansion survives rows being recreated on every refresh.
    /// </summary>
    private readonly HashSet<string> expanded = [];

    private readonly DataGridView grid;
    private bool descending;
    /// <summary>
    /// Each group row with its children; standalone findings carry an empty child array.
    /// </summary>
    private (FindingRow Group, FindingRow[] Children)[] entries = [];
    private bool showAdvisories;
    /// <summary>
    /// Grid column index used for sorting; 2 is the priority column once the marker column sits at
    /// 0.
    /// </summary>
    private int sortColumn = 2;

    public FindingsList(DataGridView grid)
    {
        this.grid = grid;

        // The inserted marker column shifts the other columns, so indexes 1 to 4 elsewhere mean
        // title, priority, area and action.
        grid.Columns.Insert(0, new DataGridViewTextBoxColumn {
            HeaderText = "", Width = 30, MinimumWidth = 30,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None, SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        });
        // Programmatic mode stops the grid reordering rows itself; order comes only from Sort
        // during a rebuild.
        foreach (var column in grid.Columns.Cast<DataGridViewColumn>().Skip(1)) column.SortMode = DataGridViewColumnSortMode.Programmatic;

        grid.ColumnHeaderMouseClick += (_, args) => SortBy(args.ColumnIndex);

        grid.CellClick += (_, args) => {
            // A single click toggles only on the marker column, and a double-click toggles on any
            // other column. The row check skips header clicks, which report -1.
            if (args.ColumnIndex == 0 && args.RowIndex >= 0) Toggle(grid.Rows[args.RowIndex].Tag as FindingRow);
        };
        grid.CellDoubleClick += (_, args) => {
            if (args.ColumnIndex > 0 && args.RowIndex >= 0) Toggle(grid.Rows[args.RowIndex].Tag as FindingRow);
        };
        grid.KeyDown += (_, args) => {
            // Only group rows consume Enter and Space; on other rows the keys keep their default
            // behavior.
            if (Selected?.IsGroup == true && args.KeyCode is Keys.Enter or Keys.Space) {
                Toggle(Selected);
                args.Handled = true;
                args.SuppressKeyPress = true;
            }
        };
        UpdateSortGlyph();
    }

    public FindingRow? Selected => grid.CurrentRow?.Tag as FindingRow;

    public event EventHandler? RowsRefreshed;

    public void SetDeveloperMode(bool enabled)
    {
        showAdvisories = enabled;
        grid.Columns[0].Visible = enabled;
        grid.Columns[1].HeaderText = enabled ? "Finding" : "App or issue";
        grid.Columns[4].HeaderText = enabled ? "Mitigation type" : "What to do";
        // Leaving developer mode collapses everything, since Toggle refuses to expand then.
        if (!enabled) expanded.Clear();
        RefreshRows(Selected);
    }

    /// <summary>
    ///     Avisos de mitigación asociados a una app concreta.
    /// </summary>
    public IReadOnlyList<FindingRow> GetAppAdvisories(InstalledApp app)
    {
        // With no match, FirstOrDefault yields a default tuple whose Children is null, which
        // becomes an empty list.
        var entry = entries.FirstOrDefault(entry => entry.Group.IsGroup && entry.Group.App == app);
        // Descending on a bool puts reported exploitation first, with ties broken by ordinal
        // title.
        return entry.Children is null
            ? []
            : entry.Children.OrderByDescending(row => row.Item?.ExploitationReported ?? false).ThenBy(row => row.Title, StringComparer.Ordinal).ToArray();
    }

    public void Load(IReadOnlyList<Finding> items)
    {
        var byApp = items.Where(item => item.App is not null).GroupBy(item => item.App!).ToArray();
        // Names are counted case-insensitively, so two "Editor" apps at 1.0 and 2.0 become "Editor
        // · 1.0" and "Editor · 2.0", while a unique name stays bare.
        var nameCounts = byApp.ToLookup(group => group.Key.Name, StringComparer.CurrentCultureIgnoreCase);

        // A group takes the minimum priority of its findings and offers in-app update if any
        // finding can update. It is a possible match only when all of its findings are.
        var fromApps = byApp.Select(group => (
            Group: new FindingRow(
                nameCounts[group.Key.Name].Count() > 1 ? group.Key.Name + " · " + group.Key.Version : group.Key.Name,
                group.Min(item => item.Priority),
                "Installed app",
                group.Any(item => item.CanUpdate) ? "Update in GALVENO" : "Manual update",
                null, group.Key, group.Count(), group.All(item => item.PossibleAppMatch)),
            Children: group.Select(FindingRow.For).ToArray()));

        var system = items.Where(item => item.App is null).Select(item => (Group: FindingRow.For(item), Children: Array.Empty<FindingRow>()));

        entries = fromApps.Concat(system).ToArray();
        expanded.Clear();
        // With no selection, the first row becomes current after a load.
        RefreshRows(null);
    }

    /// <summary>
    ///     Ordena por una columna; se invoca desde <c>ColumnHeaderMouseClick</c>.
    /// </summary>
    internal void SortBy(int column)
    {
        // Rejects the marker column and header indexes out of range.
        if (column <= 0 || column >= grid.Columns.Count) return;
        // Clicking the same column flips direction; a new column starts ascending.
        descending = sortColumn == column && !descending;
        sortColumn = column;
        UpdateSortGlyph();
        RefreshRows(Selected);
    }

    internal void Toggle(FindingRow? row)
    {
        if (!showAdvisories || row?.IsGroup != true || row.App is null) return;
        // Add returns false when the registration is already present, so this line toggles either
        // way.
        if (!expanded.Add(row.App.Registration)) expanded.Remove(row.App.Registration);
        RefreshRows(row);
    }

    private void RefreshRows(FindingRow? selection)
    {
        // Captured before Clear resets the scroll position.
        var firstDisplayed = grid.FirstDisplayedScrollingRowIndex;
        grid.SuspendLayout();
        try {
            grid.Rows.Clear();
            DataGridViewRow? restore = null;

            // Dependency entries show only in developer mode. Children are sorted separately under
            // their own group, so they never leave their parent.
            foreach (var (group, children) in Sort(entries.Where(entry => showAdvisories || entry.Group.Area != "Dependency"), entry => entry.Group)) {
                Add(group, child: false, ref restore);

                if (group.App is not null && expanded.Contains(group.App.Registration))
                    foreach (var row in Sort(children, item => item))
                        Add(row, child: true, ref restore);
            }

            void Add(FindingRow row, bool child, ref DataGridViewRow? restore)
            {
                var opened = row.IsGroup && expanded.Contains(row.App!.Registration);
                // Groups show a count, such as "Editor (3)", and children are indented four
                // spaces; the tooltip trims that indent.
                var label = row.IsGroup ? $"{row.Title} ({row.Count})" : child ? "    " + row.Title : row.Title;
                var index = grid.Rows.Add(row.IsGroup ? opened ? "−" : "+" : "", label, DisplayPriority(row), row.Area, DisplayAction(row));
                var entry = grid.Rows[index];
                entry.Tag = row;
                entry.Cells[1].ToolTipText = label.Trim();

                if (row.Priority == Priority.KnownExploited) {
                    entry.Cells[2].Style.ForeColor = AppTheme.Urgent;
                    entry.Cells[2].Style.SelectionForeColor = AppTheme.SelectionText;
                }

                if (row.IsGroup) {
                    entry.DefaultCellStyle.BackColor = AppTheme.Group;
                    entry.Cells[0].ToolTipText = opened ? "Collapse advisories" : "Expand advisories";
                }

                // The row equal to the requested selection becomes current after the rebuild.
                if (row == selection) restore = entry;
            }

            if (grid.RowCount > 0) {
                // Clamped because the rebuilt list may be shorter, for example after a collapse.
                if (firstDisplayed > 0) grid.FirstDisplayedScrollingRowIndex = Math.Min(firstDisplayed, grid.RowCount - 1);
                grid.CurrentCell = (restore ?? grid.Rows[0]).Cells[1];
            }
        } finally {
            grid.ResumeLayout();
        }

        // Raised after layout resumes, so handlers see the finished rows.
        RowsRefreshed?.Invoke(this, EventArgs.Empty);
    }

    private string DisplayPriority(FindingRow row) {
        // Developer mode shows technical labels; otherwise the priority is reworded in plain
        // language.
        if (showAdvisories) return row.PossibleMatch ? "Review match" : Finding.Label(row.Priority);
        if (row.PossibleMatch) return "Possible match";
        if (row.Priority == Priority.KnownExploited) return "Used in attacks";
        return row.Priority == Priority.ActionNeeded ? "Action needed" : "Check for an update";
    }

    private string DisplayAction(FindingRow row) {
        // Any mitigation text without a mapping falls back to a generic prompt.
        return showAdvisories ? row.Mitigation : row.Mitigation switch {
            "Update in GALVENO" => "Update here",
            "Windows Settings" => "Open Windows settings",
            "Manual update" => "Use the app’s updater",
            _ => "See next steps"
        };
    }

    private IEnumerable<T> Sort<T>(IEnumerable<T> entries, Func<T, FindingRow> row)
    {
        // Priority sorts by its own ordering, and the other columns compare strings
        // case-insensitively. Any unlisted column index, including 1, sorts by title.
        var ordered = sortColumn switch {
            2 => descending ? entries.OrderByDescending(item => row(item).Priority) : entries.OrderBy(item => row(item).Priority),
            3 => Key(item => row(item).Area),
            4 => Key(item => row(item).Mitigation),
            _ => Key(item => row(item).Title)
        };
        // The title tiebreak stays ascending whichever direction the main key uses.
        return ordered.ThenBy(item => row(item).Title, StringComparer.CurrentCultureIgnoreCase);

        IOrderedEnumerable<T> Key(Func<T, string> key)
        {
            return descending ? entries.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase) : entries.OrderBy(key, StringComparer.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Only the sort column shows a glyph; every other header is cleared.
    /// </summary>
    private void UpdateSortGlyph() {
        foreach (DataGridViewColumn column in grid.Columns) {
            column.HeaderCell.SortGlyphDirection =
                column.Index == sortColumn ? descending ? SortOrder.Descending : SortOrder.Ascending : SortOrder.None;
        }
    }
}
