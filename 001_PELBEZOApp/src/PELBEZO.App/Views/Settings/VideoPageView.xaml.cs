using System.Windows.Controls;

namespace Pelbezo.App.Views.Settings;

/// <summary>Options › Video: what a video download asks yt-dlp for, and where videos are saved.</summary>
public partial class VideoPageView : UserControl
{
    public VideoPageView()
    {
        InitializeComponent();
    }
}
