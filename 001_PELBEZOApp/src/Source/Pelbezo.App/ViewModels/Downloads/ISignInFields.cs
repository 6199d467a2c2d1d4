namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>The sign-in fields a dialog exposes to its view model.</summary>
public interface ISignInFields
{
    string Password { get; set; }
}
