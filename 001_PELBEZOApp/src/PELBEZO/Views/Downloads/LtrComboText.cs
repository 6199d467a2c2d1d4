using System.Windows;
using System.Windows.Controls;

namespace Pelbezo.App.Views.Downloads;

/// <summary>Keeps a combo box's item text left to right, with an English language tag, inside a
/// right-to-left dialog: items get an LTR, ellipsis-trimmed template with the full text as
/// tooltip, item containers stretch their content, and the editable text box is switched to
/// LTR.</summary>
public static class LtrComboText
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(LtrComboText),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox combo || e.NewValue is not true) return;
        if (combo.ItemTemplate == null)
            combo.ItemTemplate = ItemTemplate;
        // Applied once the combo has loaded, so its template parts exist.
        combo.Loaded += (_, _) => Apply(combo);
        if (combo.IsLoaded) Apply(combo);
    }

    static void Apply(ComboBox combo)
    {
        // Derived from the themed item style so only the content alignment changes.
        if (combo.ItemContainerStyle == null
            && combo.TryFindResource(typeof(ComboBoxItem)) is Style theme)
        {
            var resting = new Style(typeof(ComboBoxItem), theme);
            resting.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            combo.ItemContainerStyle = resting;
        }
        combo.ApplyTemplate();
        // Only the editable template has a text box; the other one shows the item template.
        if (combo.Template?.FindName("PART_EditableTextBox", combo) is TextBox box)
        {
            box.FlowDirection = FlowDirection.LeftToRight;
            box.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        }
    }

    /// <summary>Item template: the item's text, left to right, trimmed with an ellipsis, with the
    /// full text as tooltip.</summary>
    static DataTemplate CreateItemTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        text.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding());
        text.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
        text.SetValue(FrameworkElement.LanguageProperty, System.Windows.Markup.XmlLanguage.GetLanguage("en-US"));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var template = new DataTemplate { VisualTree = text };
        template.Seal();
        return template;
    }

    static readonly DataTemplate ItemTemplate = CreateItemTemplate();
}
