/*
 * Builds the tray's context menu in code and keeps it in step with the main view model. Each entry
 * takes its header from a dynamic resource key, an optional glyph from application resources, and
 * a command. The constructor creates the entries, fills the ContextMenu in the order Items yields
 * them, and wires Refresh to the menu's Opened event and to the limiter submenu's SubmenuOpened
 * event. Refresh then copies the speed limiter, clipboard monitor and main queue state from the
 * view model into the checkmarks, header and glyph.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Main;

namespace Pelbezo.App.Services.Shell;

/// <summary>
/// The notification-area menu.
///
/// Headers are dynamic-resource keys rather than plain text, because a menu
/// parented to a hidden window does not take part in the property engine's
/// ancestor walk and would otherwise stay in the language it was set in.
/// </summary>
public sealed class TrayMenu
{
    private readonly MainViewModel _vm;

    public TrayMenu(MainViewModel vm, Action showMainWindow)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        ArgumentNullException.ThrowIfNull(showMainWindow);

        ShowItem = Item("S.Tray.Open", new RelayCommand(showMainWindow), "I.PanelTop");
        ShowItem.FontWeight = FontWeights.SemiBold;

        AddUrlItem = Item("S.Tray.AddUrl", vm.AddUrlCommand, "I.AddUrl");
        StopAllItem = Item("S.Shell.Tray.StopAll", vm.StopAllCommand, "I.StopAll");
        ResumeAllItem = Item("S.Tray.ResumeAll", vm.ResumeAllCommand, "I.ResumeAll");

        // No glyph key is given here, so Item leaves the glyph unset; Refresh sets the checkmark
        // that shows this item's state.
        LimiterOnItem = Item("S.Menu.SpeedLimiter.TurnOn", new RelayCommand(() => _vm.IsSpeedLimiterOn = !_vm.IsSpeedLimiterOn), null);
        LimiterSettingsItem = Item("S.Menu.SpeedLimiter.Settings", vm.SpeedLimiterSettingsCommand, null);
        // Built by hand rather than through Item because it only opens a submenu and has no
        // command; its two children carry the commands.
        LimiterItem = new MenuItem();
        LimiterItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "S.Tray.SpeedLimiter");
        SetGlyph(LimiterItem, "I.SpeedLimiter");
        LimiterItem.Items.Add(LimiterOnItem);
        LimiterItem.Items.Add(LimiterSettingsItem);

        ClipboardItem = Item("S.Tray.MonitorClipboard", new RelayCommand(() => _vm.IsClipboardMonitorOn = !_vm.IsClipboardMonitorOn), null);
        MainQueueItem = Item("S.Shell.Tray.StartMainQueue", new RelayCommand(ToggleMainQueue), "I.StartQueue");

        OptionsItem = Item("S.Tray.Options", vm.OptionsCommand, "I.Options");
        ExitItem = Item("S.Tray.Exit", vm.ExitCommand, "I.Exit");

        Menu = new ContextMenu();
        // Each call to Items creates new Separator objects, so the menu holds the ones from this
        // single call.
        foreach (var item in Items())
            Menu.Items.Add(item);

        // Everything whose state changes with the app is refreshed every time the
        // menu or its submenu is about to show, so a monitor turned off from another
        // window is not shown as on.
        Menu.Opened += (_, _) => Refresh();
        LimiterItem.SubmenuOpened += (_, _) => Refresh();
        // Run once here so the checkmarks are right before the menu first opens.
        Refresh();
    }

    public ContextMenu Menu { get; }

    public MenuItem ShowItem { get; }
    public MenuItem AddUrlItem { get; }
    public MenuItem StopAllItem { get; }
    public MenuItem ResumeAllItem { get; }
    public MenuItem LimiterItem { get; }
    public MenuItem LimiterOnItem { get; }
    public MenuItem LimiterSettingsItem { get; }
    public MenuItem ClipboardItem { get; }
    public MenuItem MainQueueItem { get; }
    public MenuItem OptionsItem { get; }
    public MenuItem ExitItem { get; }

    public IEnumerable<Control> Items()
    {
        yield return ShowItem;
        yield return AddUrlItem;
        yield return new Separator();
        yield return StopAllItem;
        yield return ResumeAllItem;
        yield return new Separator();
        yield return LimiterItem;
        yield return ClipboardItem;
        yield return MainQueueItem;
        yield return new Separator();
        yield return OptionsItem;
        yield return ExitItem;
    }

    public void Refresh()
    {
        LimiterOnItem.IsChecked = _vm.IsSpeedLimiterOn;
        ClipboardItem.IsChecked = _vm.IsClipboardMonitorOn;

        var running = IsMainQueueRunning;
        // The resource key is swapped rather than the text, so the header still follows language
        // changes; for example, a running main queue gets "S.Shell.Tray.StopMainQueue" and the
        // I.StopQueue glyph.
        MainQueueItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, running ? "S.Shell.Tray.StopMainQueue" : "S.Shell.Tray.StartMainQueue");
        SetGlyph(MainQueueItem, running ? "I.StopQueue" : "I.StartQueue");

        // Makes WPF ask each command's CanExecute again, so enabled states match the view model at
        // the moment the menu shows.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// If there is no queue with Id "main", it counts as not running, so the entry offers Start.
    /// </summary>
    private bool IsMainQueueRunning =>
        _vm.Queues.FirstOrDefault(q => q.Id == "main")?.IsRunning ?? false;

    private void ToggleMainQueue()
    {
        var main = _vm.Queues.FirstOrDefault(q => q.Id == "main");
        // When main is null, main?.IsRunning == true is false, so StartQueueCommand is picked with
        // a null parameter, and its CanExecute decides whether anything runs.
        var command = main?.IsRunning == true ? _vm.StopQueueCommand : _vm.StartQueueCommand;
        if (command.CanExecute(main))
            command.Execute(main);
    }

    private static MenuItem Item(string headerKey, ICommand command, string? glyphKey)
    {
        var item = new MenuItem { Command = command };
        item.SetResourceReference(HeaderedItemsControl.HeaderProperty, headerKey);
        if (glyphKey is not null)
            SetGlyph(item, glyphKey);

        return item;
    }

    private static void SetGlyph(MenuItem item, string glyphKey)
    {
        // If there is no current Application, the key is missing, or the resource is not an
        // IconGlyph, the item is simply left without a glyph.
        if (Application.Current?.TryFindResource(glyphKey) is IconGlyph glyph)
            Ui.SetGlyph(item, glyph);
    }
}
