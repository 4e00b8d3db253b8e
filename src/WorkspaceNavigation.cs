/*
 * Shows one page at a time in a host panel under a strip of buttons, one button per page. A
 * dictionary maps each page to its button and decides which pages count as added. AddPage and
 * RemovePage keep the dictionary, the strip and the host in step, and SelectPage makes only the
 * chosen page visible. The strip's child order, not the dictionary's, decides which page
 * ShowFirstPage picks.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Galveno;

internal sealed class WorkspaceNavigation : TableLayoutPanel
{
    private readonly FlowLayoutPanel navigationButtons = new();
    private readonly Panel pageHost = new();
    private readonly Dictionary<WorkspacePage, Button> buttonsByPage = new();
    private WorkspacePage? selectedPage;

    public WorkspaceNavigation()
    {
        Dock = DockStyle.Fill;

        ColumnCount = 1;
        RowCount = 2;
        // Row 0 sizes to the button strip, which may wrap onto several lines; row 1 gives the page
        // host all remaining height.
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        navigationButtons.Dock = DockStyle.Fill;
        navigationButtons.AutoSize = true;
        navigationButtons.WrapContents = true;

        navigationButtons.Margin = new Padding(0, 0, 0, 8);
        navigationButtons.AccessibleName = "Main sections";

        pageHost.Dock = DockStyle.Fill;
        pageHost.Margin = Padding.Empty;
        pageHost.Tag = "surface";

        Controls.Add(navigationButtons, 0, 0);
        Controls.Add(pageHost, 0, 1);
    }

    public void AddPage(WorkspacePage page, int? position = null)
    {
        // A page that was already added is ignored, so it never gets a second button or handler.
        if (buttonsByPage.ContainsKey(page)) {
            return;
        }

        ThemedButton button = new()
        {
            Text = page.Text,
            AutoSize = true,
            MinimumSize = new Size(93, 39),
            Padding = new Padding(11, 0, 11, 0),
            Margin = new Padding(0, 0, 6, 0)
        };
        button.Click += (_, _) => SelectPage(page);
        buttonsByPage.Add(page, button);
        navigationButtons.Controls.Add(button);
        // Without a position the button goes last; index 0 makes its page the one ShowFirstPage
        // chooses.
        if (position is int index) {
            navigationButtons.Controls.SetChildIndex(button, index);
        }
        page.Visible = false;

        // Keep the selector aligned with a caption changed after installation.
        page.TextChanged += UpdateNavigationCaption;
        pageHost.Controls.Add(page);

        // The first page added becomes the selected one.
        if (selectedPage is null) {
            SelectPage(page);
        } else {
            // Controls received after initial theme assignment must be tinted
            // explicitly; DefaultBackColor propagation does not retrofit them.
            AppTheme.Apply(button);
        }
    }

    public void RemovePage(WorkspacePage page)
    {
        if (!buttonsByPage.Remove(page, out Button? button)) {
            return;
        }

        page.TextChanged -= UpdateNavigationCaption;
        pageHost.Controls.Remove(page);
        button.Dispose();

        // When the shown page is removed, the selection falls back to the page of the first
        // remaining button; removing any other page leaves the selection alone.
        if (ReferenceEquals(selectedPage, page)) {
            selectedPage = null;
            if (navigationButtons.Controls.Count > 0) {
                ShowFirstPage();
            }
        }
    }

    public void ShowFirstPage()
    {
        if (navigationButtons.Controls.Count == 0) {
            return;
        }

        Control firstButton = navigationButtons.Controls[0];
        // Maps the button in slot 0 back to its page by reference through the dictionary.
        WorkspacePage first = buttonsByPage.First(entry =>
            ReferenceEquals(entry.Value, firstButton)).Key;
        SelectPage(first);
    }

    public void SelectPage(WorkspacePage page)
    {
        if (!buttonsByPage.ContainsKey(page)) {
            return;
        }

        selectedPage = page;
        foreach ((WorkspacePage workspacePage, Button button) in buttonsByPage) {
            bool selected = ReferenceEquals(workspacePage, page);
            workspacePage.Visible = selected;
            // The selected button's Tag becomes true, which ThemedButton paints with its primary
            // colours.
            button.Tag = selected;
            button.AccessibleDescription = selected ? "Current section" : null;
            AppTheme.Apply(button);
        }
        // BringToFront puts the page on top of the host's z-order.
        page.BringToFront();
    }

    private void UpdateNavigationCaption(object? sender, EventArgs eventArgs)
    {
        if (sender is WorkspacePage page &&
            buttonsByPage.TryGetValue(page, out Button? button)) {
            button.Text = page.Text;
        }
    }
}

internal sealed class WorkspacePage : Panel
{
    /// <summary>
    /// The title becomes the navigation button's caption, and WorkspaceNavigation follows later
    /// Text changes through TextChanged.
    /// </summary>
    public WorkspacePage(string title)
    {
        Text = title;
        Tag = "surface";
        Dock = DockStyle.Fill;
    }
}
