using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelbezo.App.Services.Integration.Ui
{
  /// <summary>
  /// The smallest of base classes for view models: stores values and raises
  /// property changes.
  /// </summary>
  internal abstract class ViewModelBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Store the value and raise the change, both only when it changed.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
      if (EqualityComparer<T>.Default.Equals(field, value)) return false;
      field = value;
      Raise(name);
      return true;
    }

    /// <summary>Raise the change for one property, by default the calling member's.</summary>
    protected void Raise([CallerMemberName] string? name = null) =>
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Everything at once – a language change, say, where it is easier to
    /// redo the lot.</summary>
    protected void RaiseAll() =>
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
  }
}
