/*
 * Builds a language submenu: an automatic entry whose label comes from a resource, a separator,
 * then one entry per known language, each carrying its code as command parameter. Populate
 * rebuilds the items from scratch, while UpdateChecks only moves the tick by comparing each item's
 * code case-insensitively with the normalized setting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pelbezo.Core.Localization;

namespace Pelbezo.App.Localization
{
  /// <summary>
  /// Fills a menu with the available languages and keeps its checks current.
  /// </summary>
  public static class LanguageMenu
  {
    public static void Populate(MenuItem parent, string currentSetting, string commandPath = nameof(Views.Shell.IMainViewModel.SetLanguageCommand))
    {
      ArgumentNullException.ThrowIfNull(parent);
      string current = Languages.Normalize(currentSetting);

      parent.Items.Clear();
      // The automatic entry has no LanguageInfo, so its font and direction are left alone; its
      // empty text is replaced by a dynamic resource reference that follows language switches.
      var auto = CreateItem(string.Empty, string.Empty, "auto", null, current, commandPath);
      ((TextBlock)auto.Header).SetResourceReference(TextBlock.TextProperty, "S.Language.Auto");
      parent.Items.Add(auto);
      parent.Items.Add(new Separator());

      foreach (var language in Languages.All)
        parent.Items.Add(CreateItem(language.NativeName, language.EnglishName, language.Code, language, current, commandPath));
    }

    public static void UpdateChecks(MenuItem parent, string currentSetting)
    {
      string current = Languages.Normalize(currentSetting);
      // OfType skips the separator; an item whose parameter is not a string ends unchecked.
      foreach (var item in parent.Items.OfType<MenuItem>())
        item.IsChecked = item.CommandParameter is string code
          && string.Equals(code, current, StringComparison.OrdinalIgnoreCase);
    }

    private static MenuItem CreateItem(
      string text, string secondary, string value,
      LanguageInfo? language, string current, string commandPath)
    {
      // The header is shown in its own language, so in its own font and direction.
      var header = new TextBlock { Text = text };
      if (language is { UsesDefaultUiFont: false })
        header.FontFamily = new FontFamily(language.FontFamilyWithFallback);
      if (language is not null)
      {
        header.FlowDirection = language.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        header.HorizontalAlignment = HorizontalAlignment.Left;
      }

      var item = new MenuItem
      {
        Header = header,
        // The English name, in the slot a shortcut would take.
        InputGestureText = secondary,
        CommandParameter = value,
        IsChecked = string.Equals(value, current, StringComparison.OrdinalIgnoreCase),
      };
      // The path resolves against the item's inherited DataContext, so the command is found only
      // if that context has a property of this name.
      item.SetBinding(MenuItem.CommandProperty, new System.Windows.Data.Binding(commandPath));
      return item;
    }
  }
}
