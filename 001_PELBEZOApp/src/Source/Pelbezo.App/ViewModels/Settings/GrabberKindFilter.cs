namespace Pelbezo.App.ViewModels.Settings;

/// <summary>Which kinds of file the Site Grabber's results are narrowed to.</summary>
public enum GrabberKindFilter
{
    AllFiles,
    Video,
    Audio,
    Archives,
    Documents,
    Programs,
    Images,
    Pages,
}
