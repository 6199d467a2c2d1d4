using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.App.Views.Common;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Views.Shell
{
    /// <summary>Themed, centered replacement for <c>MessageBox</c> over the main window.</summary>
    public partial class MessageDialogWindow : Controls.PelbezoWindow
    {
        /// <summary>Narrowest width of a dialog without a panel-style footer, and the floor when a wide
        /// footer is stacked.</summary>
        private const double MinWidthDefault = 380;

        private readonly List<System.Windows.Controls.Button> _buttons = [];
        private System.Windows.Controls.Button? _primary;

        /// <param name="title">Window title, normally the product name.</param>
        /// <param name="message">Message body. Wraps, so keep it to a few sentences.</param>
        /// <param name="kind">Shapes the header accent, icon and feedback sound.</param>
        /// <param name="buttons">Which buttons the footer shows.</param>
        /// <param name="checkBoxText">Caption for an optional check box, null to hide it.</param>
        /// <param name="checkBoxDefault">Initial state of the check box.</param>
        /// <param name="primaryText">Caption of the primary button, empty for the default label.</param>
        /// <param name="secondaryText">Caption of the "no" button, empty for the default label.</param>
        public MessageDialogWindow(string title, string message, MessageKind kind = MessageKind.Info,
            MessageButtons buttons = MessageButtons.Ok, string? checkBoxText = null, bool checkBoxDefault = false,
            string? primaryText = null, string? secondaryText = null)
            : this(new MessageDialogOptions
            {
                Title = title ?? "", Message = message ?? "", Kind = kind, Buttons = buttons,
                CheckBoxText = checkBoxText, CheckBoxDefault = checkBoxDefault,
                PrimaryText = primaryText, SecondaryText = secondaryText
            })
        {
        }

        /// <summary>Builds the dialog from a full option set, the path of truth for the static helpers.</summary>
        public MessageDialogWindow(MessageDialogOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            _options = options;

            InitializeComponent();

            Title = options.Title ?? "";
            Kind = options.Kind;

            SetHeading(options.Heading);
            SetMessage(options.Message ?? "");
            SetPath(options.Path);
            SetFacts(options.Facts);
            SetNote(options.Note);
            ApplyKind(options.Kind);

            if (!string.IsNullOrWhiteSpace(options.CheckBoxText))
            {
                Option.Content = new System.Windows.Controls.TextBlock
                {
                    Text = options.CheckBoxText,
                    TextWrapping = TextWrapping.Wrap
                };
                System.Windows.Automation.AutomationProperties.SetName(Option, options.CheckBoxText);
                Option.IsChecked = options.CheckBoxDefault;
                Option.Visibility = Visibility.Visible;
                if (options.DangerWhenChecked)
                {
                    Option.Checked += (_, _) => UpdateDanger();
                    Option.Unchecked += (_, _) => UpdateDanger();
                }
            }

            BuildButtons(options.Buttons, options.PrimaryText, options.SecondaryText, options.CancelText);
            FitButtons();

            // Ctrl+C copies message box, so the refusal text can be pasted into a bug report.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
                (_, _) => CopyToClipboard(), (_, e) => e.CanExecute = true));

            SourceInitialized += (_, _) => FitButtons();
            Loaded += (_, _) =>
            {
                // Focus lands on the action asked for, not on the close box.
                var focus = _buttons.FirstOrDefault(b => b.IsDefault) ?? _buttons.FirstOrDefault();
                focus?.Focus();
            };
        }

        /// <summary>Severity to shape the accent, the icon and the sound.</summary>
        public MessageKind Kind { get; }

        /// <summary>Which choice the user made.</summary>
        public MessageChoice Choice { get; private set; }

        /// <summary>State of the optional check box, only meaningful when it was shown.</summary>
        public bool IsChecked => Option.Visibility == Visibility.Visible && (Option.IsChecked ?? false);

        /// <summary>Choice paired with the check box state, what the helpers hand back to callers.</summary>
        public MessageResult Result => new(Choice, IsChecked);

        /// <summary>Footer buttons in the order they appear, for automation and the tests.</summary>
        public IReadOnlyList<System.Windows.Controls.Button> Buttons => _buttons;

        /// <summary>True when the footer is wider than the window allows and the buttons stack as command links.</summary>
        public bool AreButtonsStacked => CommandLinks.Visibility == Visibility.Visible;

        /// <summary>True when the primary button uses the danger style, for the destructive warnings.</summary>
        public bool IsPrimaryDanger => _primary is not null &&
            ReferenceEquals(_primary.Style, TryFindResource("MessageDialog.DangerButton"));

        /// <summary>Closes the dialog with the given choice, the same as pressing the matching button.</summary>
        public void Choose(MessageChoice choice)
        {
            Choice = choice;
            CloseDialog(choice is MessageChoice.Ok or MessageChoice.Yes);
        }

        private void SetHeading(string? heading)
        {
            if (string.IsNullOrWhiteSpace(heading))
            {
                return;
            }

            HeadingText.Inlines.Clear();
            AddRuns(HeadingText.Inlines, heading);
            HeadingText.Visibility = Visibility.Visible;
        }

        private void SetMessage(string message)
        {
            _message = message;
            MessageText.Inlines.Clear();
            AddRuns(MessageText.Inlines, message);
            MessageText.Visibility = message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Adds runs to an inline collection, each with the flow direction the bidi split gives it.</summary>
        private static void AddRuns(System.Windows.Documents.InlineCollection inlines, string text)
        {
            foreach (var (part, direction) in BidiText.Split(text))
            {
                var run = new System.Windows.Documents.Run(part);
                if (direction is { } fd)
                {
                    run.FlowDirection = fd;
                }

                inlines.Add(run);
            }
        }

        private void SetPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            PathText.Path = path;
            PathBox.Visibility = Visibility.Visible;
        }

        /// <summary>The path line, for the tests to read what it shows and where the caret lands.</summary>
        internal PathText PathLine => PathText;

        private void SetFacts(IReadOnlyList<MessageFact>? facts)
        {
            if (facts is null || facts.Count == 0)
            {
                return;
            }

            for (int i = 0; i < facts.Count; i++)
            {
                FactsGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(24) });
                var label = new System.Windows.Controls.TextBlock
                {
                    Text = facts[i].Label,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text.Secondary");

                var value = new System.Windows.Controls.TextBlock
                {
                    Text = facts[i].Value,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(24, 0, 0, 0),
                    FontWeight = FontWeights.SemiBold,
                    // A count next to its label reads left to right in both locales.
                    FlowDirection = FlowDirection.LeftToRight
                };
                System.Windows.Documents.Typography.SetNumeralAlignment(value, System.Windows.FontNumeralAlignment.Tabular);
                value.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text.Primary");
                System.Windows.Controls.Grid.SetRow(label, i);
                System.Windows.Controls.Grid.SetRow(value, i);
                System.Windows.Controls.Grid.SetColumn(value, 1);
                FactsGrid.Children.Add(label);
                FactsGrid.Children.Add(value);
            }

            FactsGrid.Visibility = Visibility.Visible;
        }

        private void SetNote(string? note)
        {
            if (string.IsNullOrWhiteSpace(note))
            {
                return;
            }

            NoteText.Text = note;
            NoteText.Visibility = Visibility.Visible;
        }

        private void ApplyKind(MessageKind kind)
        {
            var (glyph, rule) = kind switch
            {
                MessageKind.Success => ("I.Success", "Success"),
                MessageKind.Warning => ("I.Warning", "Warning.Indicator"),
                MessageKind.Error => ("I.Error", "Danger"),
                MessageKind.Question => ("I.Help", "Accent"),
                _ => ("I.Info", "Accent")
            };
            KindIcon.Glyph = (Controls.IconGlyph)FindResource(glyph);
            KindIcon.SetResourceReference(Controls.Icon.ForegroundProperty, rule);
            System.Windows.Automation.AutomationProperties.SetName(KindIcon,
                Loc.Get(kind switch
                {
                    MessageKind.Success => "S.Shell.Message.KindSuccess",
                    MessageKind.Warning => "S.Shell.Message.KindWarning",
                    MessageKind.Error => "S.Shell.Message.KindError",
                    MessageKind.Question => "S.Shell.Message.KindQuestion",
                    _ => "S.Shell.Message.KindInfo"
                }));
        }

        private void BuildButtons(MessageButtons buttons, string? primaryText, string? secondaryText,
            string? cancelText)
        {
            var cancel = string.IsNullOrWhiteSpace(cancelText) ? Loc.Get("S.Common.Cancel") : cancelText;
            switch (buttons)
            {
                case MessageButtons.OkCancel:
                    Add(primaryText ?? Loc.Get("S.Common.OK"), MessageChoice.Ok, cancel: false);
                    Add(cancel, MessageChoice.Cancel, cancel: true);
                    break;
                case MessageButtons.YesNo:
                    Add(primaryText ?? Loc.Get("S.Common.Yes"), MessageChoice.Yes, cancel: false);
                    Add(secondaryText ?? Loc.Get("S.Common.No"), MessageChoice.No, cancel: true);
                    break;
                case MessageButtons.YesNoCancel:
                    Add(primaryText ?? Loc.Get("S.Common.Yes"), MessageChoice.Yes, cancel: false);
                    Add(secondaryText ?? Loc.Get("S.Common.No"), MessageChoice.No, cancel: false);
                    Add(cancel, MessageChoice.Cancel, cancel: true);
                    break;
                default:
                    Add(primaryText ?? Loc.Get("S.Common.OK"), MessageChoice.Ok, cancel: true);
                    break;
            }

            _primary = _buttons[0];
            var defaultButton = _options.DefaultChoice is { } defaultChoice
                ? _buttons.FirstOrDefault(b => (MessageChoice)b.Tag! == defaultChoice)
                : null;
            // Default has to be set before the choice is restyled, because the danger style follows it.
            (defaultButton ?? _primary).IsDefault = true;
            ApplyRowStyles();
        }

        private void Add(string text, MessageChoice choice, bool cancel)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = new System.Windows.Controls.TextBlock { Text = text },
                IsCancel = cancel,
                Tag = choice
            };
            System.Windows.Automation.AutomationProperties.SetName(button, text);
            button.Click += (_, _) => Choose(choice);
            _buttons.Add(button);
            ButtonRow.Children.Add(button);
        }

        private void ApplyRowStyles()
        {
            foreach (var button in ButtonRow.Children.OfType<System.Windows.Controls.Button>())
            {
                // Only the dialog styles, so command-link geometry survives a stacked footer.
                var key = !button.IsDefault ? "Button.Dialog"
                    : ReferenceEquals(button, _primary) && _options.DangerWhenChecked && IsChecked ? "MessageDialog.DangerButton"
                    : "Button.PrimaryDialog";
                button.SetResourceReference(StyleProperty, key);
            }
        }

        private void UpdateDanger()
        {
            // The toggles only change the primary button's class, so rebuilding would drop keyboard focus.
            ApplyRowStyles();
        }

        /// <summary>Keeps the buttons in one row on a wide locale, stacking the secondaries when they do not fit.</summary>
        private void FitButtons()
        {
            if (_buttons.Count == 0)
            {
                return;
            }

            SetStacked(false);
            ButtonRow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var pad = Footer.Padding;
            var needed = Math.Ceiling(ButtonRow.DesiredSize.Width + pad.Left + pad.Right + 2);
            if (needed <= MaxWidth || _buttons.Count < 2)
            {
                // The row's width overrides MinWidth below the widest set, so the window could come out
                // narrower than the buttons when the locale changes with it open.
                MinWidth = Math.Max(MinWidthDefault, Math.Min(MaxWidth, needed));
                return;
            }

            MinWidth = MinWidthDefault;
            SetStacked(true);
        }

        private void SetStacked(bool stacked)
        {
            ButtonRow.Children.Clear();
            CommandLinks.Children.Clear();
            foreach (var button in _buttons)
            {
                var label = button.Content as System.Windows.Controls.TextBlock;
                if (stacked && !button.IsCancel)
                {
                    button.SetResourceReference(StyleProperty, "MessageDialog.CommandLink");
                    if (label is not null)
                    {
                        label.TextWrapping = TextWrapping.Wrap;
                        label.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "FontSize.Section");
                    }

                    CommandLinks.Children.Add(button);
                }
                else
                {
                    if (label is not null)
                    {
                        label.TextWrapping = TextWrapping.NoWrap;
                        label.ClearValue(System.Windows.Controls.TextBlock.FontSizeProperty);
                    }

                    ButtonRow.Children.Add(button);
                }
            }

            CommandLinks.Visibility = stacked ? Visibility.Visible : Visibility.Collapsed;
            Footer.Visibility = ButtonRow.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyRowStyles();
        }

        private void CopyToClipboard()
        {
            try
            {
                Clipboard.SetText(CopyText);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // The shared clipboard is briefly held by other apps.
                Log.Debug($"Clipboard busy while copying a message: {ex.Message}");
            }
        }

        /// <summary>Title, the reason in its own words, values and advice, the parts for a bug report.</summary>
        internal string CopyText
        {
            get
            {
                var parts = new List<string> { Title };
                if (!string.IsNullOrWhiteSpace(_options.Heading))
                {
                    parts.Add(BidiText.Strip(_options.Heading));
                }

                if (MessageTextValue.Length > 0)
                {
                    parts.Add(MessageTextValue);
                }

                if (!string.IsNullOrWhiteSpace(_options.Path))
                {
                    parts.Add(_options.Path!);
                }

                if (_options.Facts is { Count: > 0 })
                {
                    parts.Add(string.Join(Environment.NewLine,
                        _options.Facts.Select(f => $"{f.Label}: {f.Value}")));
                }

                if (!string.IsNullOrWhiteSpace(_options.Note))
                {
                    parts.Add(_options.Note!);
                }

                return string.Join(Environment.NewLine + Environment.NewLine, parts);
            }
        }

        /// <summary>The message as it paints, without the directional marks.</summary>
        internal string MessageTextValue => BidiText.Strip(_message);

        private string _message = "";
        private readonly MessageDialogOptions _options;

        /// <summary>The check box, for the tests to read and change its state.</summary>
        internal System.Windows.Controls.CheckBox OptionBox => Option;
    }
}
