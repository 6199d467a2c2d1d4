namespace Pelbezo.App.ViewModels.Media;

/// <summary>What the media picker's error panel offers the user to do next.</summary>
[Flags]
public enum PickerErrorActions
{
    None = 0,
    Retry = 1,
    SignIn = 2,
    ConnectExtension = 4,
    SetUp = 8,
    UseStreams = 16,
    Register = 32,
    OpenPage = 64,
}

/// <summary>Which layout the media picker shows.</summary>
public enum PickerMode
{
    Single,
    Playlist,
    Streams,
}

/// <summary>Where the media picker stands between the address and the results.</summary>
public enum PickerState
{
    Address,
    Loading,
    Ready,
    Error,
}

/// <summary>The media picker's tabs.</summary>
public enum PickerTab
{
    Video,
    Audio,
    Subtitles,
}

/// <summary>How the setup of a missing component ended.</summary>
public enum SetupState
{
    Installing,
    Done,
    Failed,
}
