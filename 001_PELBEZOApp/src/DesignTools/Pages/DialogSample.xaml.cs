/*
 * Fills the New Download dialog sample with a localized remember-path label and a description in
 * right-to-left or left-to-right text, matching the current language direction.
 */
using System.Windows;
using Pelbezo.App.Localization;
using Pelbezo.App.Themes;

namespace Pelbezo.App.DesignTools.Pages;

/// <summary>New Download dialog design sample.</summary>
public partial class DialogSample
{
    public DialogSample()
    {
        InitializeComponent();
        Remember.Content = Loc.Format("S.FileInfo.RememberPath", Loc.Get("S.Category.Programs"));
        Description.Text = LocalizationManager.IsRightToLeft
            ? "Ubuntu 24.04.3 LTS — صورة سطح المكتب، الإصدار 2026"
            : "Ubuntu 24.04.3 LTS — desktop image, Season 2 Episode 10";
    }
}
