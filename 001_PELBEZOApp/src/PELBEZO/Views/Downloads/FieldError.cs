using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Pelbezo.App.Controls;

namespace Pelbezo.App.Views.Downloads;

/// <summary>Inline error line under a field: an error icon and the message, collapsed while the
/// message is empty, named by the message and announced to screen readers when it changes.</summary>
public sealed class FieldError : Border
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(FieldError),
            new PropertyMetadata(null, (d, e) => ((FieldError)d).Update((string?)e.NewValue)));

    /// <summary>Reports the strip as text, named by its current message.</summary>
    sealed class FieldErrorAutomationPeer : FrameworkElementAutomationPeer
    {
        public FieldErrorAutomationPeer(FieldError owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override string GetClassNameCore() => nameof(FieldError);
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
        protected override string GetNameCore() => ((FieldError)Owner).Text ?? "";
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new FieldErrorAutomationPeer(this);

    readonly TextBlock _text;

    public FieldError()
    {
        var icon = new Icon { Size = 14, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 6, 0) };
        icon.SetResourceReference(Icon.GlyphProperty, "I.Error");
        icon.SetResourceReference(Icon.ForegroundProperty, "Danger");

        _text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _text.SetResourceReference(TextBlock.ForegroundProperty, "Danger.Text");
        _text.SetResourceReference(TextBlock.FontSizeProperty, "FontSize.Small");

        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(_text);
        Child = row;
        Margin = new Thickness(0, 5, 0, 0);
        Visibility = Visibility.Collapsed;
        // The message arrives after the user acted, so it is read out at once.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Assertive);
    }

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    void Update(string? text)
    {
        var previous = _text.Text;
        _text.Text = text ?? "";
        Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(this, text ?? "");
        // Announce only a new, non-empty message.
        if (!string.IsNullOrEmpty(text) && text != previous && AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            var peer = UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);
            if (peer == null) return;
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
