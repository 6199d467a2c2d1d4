/*
 * Shows a modal prompt for an exact column width and hands back the entered value, or null when
 * the dialog is not confirmed. Prompt builds the dialog, shows it and reads Result only when
 * ShowDialog reports true, so Confirm must set Result before it closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;

namespace Pelbezo.App.Views.Shell;

/// <summary>
/// Přesné zadání šířky sloupce.
/// </summary>
public partial class ColumnWidthDialog : PelbezoWindow
{
    public string ColumnTitle { get; }
    public double? Result { get; private set; }

    public ColumnWidthDialog(string columnTitle, double width)
    {
        InitializeComponent();
        ColumnTitle = columnTitle;
        PromptText.Text = Loc.Format("S.Column.WidthPrompt", columnTitle);
        WidthBox.Minimum = 24;
        WidthBox.Maximum = 2000;
        // The starting value is rounded to a whole number, so 137.6 shows as 138.
        WidthBox.Value = Math.Round(width);
        Loaded += (_, _) => WidthBox.FocusText();
    }

    public static double? Prompt(Window? owner, string columnTitle, double width)
    {
        var dlg = new ColumnWidthDialog(columnTitle, width);
        // An owner that is not loaded yet is not attached; the dialog is centred on the screen
        // instead.
        if (owner != null && owner.IsLoaded) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }

    public void Confirm()
    {
        // CommitText runs before Value is read, so the stored Result comes from the box after the
        // commit.
        WidthBox.CommitText();
        Result = WidthBox.Value;
        CloseDialog(true);
    }

    private void OnOk(object sender, RoutedEventArgs e) => Confirm();
}
