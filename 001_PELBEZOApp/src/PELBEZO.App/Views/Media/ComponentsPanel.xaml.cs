namespace Pelbezo.App.Views.Media;

/// <summary>The media components list for a settings page; its data context is a ComponentsViewModel.</summary>
public partial class ComponentsPanel
{
    public ComponentsPanel() => InitializeComponent();
}
