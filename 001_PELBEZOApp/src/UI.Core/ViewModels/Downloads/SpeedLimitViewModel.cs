using Pelbezo.App.Localization;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
///     A download's speed ceiling, in kilobytes or megabytes per second, or
///     none at all.
/// </summary>
public sealed class SpeedLimitViewModel : ViewModelBase
{
    public const long KB = 1024;
    public const long MB = 1024 * 1024;

    public SpeedLimitViewModel(long currentBytesPerSecond)
    {
        if (currentBytesPerSecond <= 0)
        {
            _isUnlimited = true;
            _value = 512;
        }
        else if (currentBytesPerSecond >= MB && currentBytesPerSecond * 10 % MB == 0)
        {
            _isMegabytes = true;
            _value = Math.Round(currentBytesPerSecond / (double)MB, 1);
        }
        else
        {
            _value = Math.Max(1, Math.Round(currentBytesPerSecond / (double)KB));
        }
        OkCommand = new RelayCommand(Accept);
        CancelCommand = new RelayCommand(() => Interaction.Close(false));
    }

    public RelayCommand OkCommand { get; }
    public RelayCommand CancelCommand { get; }

    private bool _isUnlimited;
    public bool IsUnlimited
    {
        get => _isUnlimited;
        set { if (Set(ref _isUnlimited, value)) Raise(nameof(IsLimited)); }
    }

    public bool IsLimited { get => !_isUnlimited; set => IsUnlimited = !value; }

    /// <summary>
    ///     The number the user sees, in the unit <see cref="IsMegabytes"/> chooses.
    /// </summary>
    private double _value;
    public double Value
    {
        get => _value;
        set => Set(ref _value, Math.Clamp(double.IsNaN(value) ? 1 : value, Minimum, 10_000_000));
    }

    /// <summary>
    ///     True when <see cref="Value"/> is megabytes, False when it is kibibytes.
    ///     Flipping it converts the number to the other unit.
    /// </summary>
    private bool _isMegabytes;
    public bool IsMegabytes
    {
        get => _isMegabytes;
        set
        {
            if (!Set(ref _isMegabytes, value)) return;
            _value = value ? Math.Max(0.1, Math.Round(_value / 1024.0, 1)) : Math.Max(1, Math.Round(_value * 1024.0));
            Raise(nameof(Value), nameof(IsKilobytes), nameof(DecimalPlaces), nameof(Increment), nameof(Minimum), nameof(UnitText));
        }
    }

    public bool IsKilobytes { get => !_isMegabytes; set => IsMegabytes = !value; }

    public int DecimalPlaces => IsMegabytes ? 1 : 0;
    public double Increment => IsMegabytes ? 0.5 : 64;
    public double Minimum => IsMegabytes ? 0.1 : 1;
    public string UnitText => Loc.Get(IsMegabytes ? "S.Dl.Unit.MBps" : "S.Unit.KBps");

    /// <summary>
    ///     The chosen ceiling in bytes per second, null when the user cancelled. Zero
    ///     means unlimited.
    /// </summary>
    public long? Result { get; private set; }

    /// <summary>
    ///     The ceiling that will be applied, in bytes per second. Zero when unlimited.
    ///     <see cref="Accept"/> stores it and closes the dialog.
    /// </summary>
    public long BytesPerSecond => IsUnlimited ? 0 : (long)Math.Round(Value * (IsMegabytes ? MB : KB));

    public void Accept()
    {
        Result = BytesPerSecond;
        Interaction.Close(true);
    }

    /// <summary>
    ///     The dialog this page closes; <see cref="NullInteraction"/> until the host
    ///     sets one.
    /// </summary>
    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;
}
