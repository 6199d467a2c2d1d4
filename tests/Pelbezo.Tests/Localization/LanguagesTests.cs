using System.Globalization;
using Pelbezo.Core.Localization;

namespace Pelbezo.Tests.Localization;

public sealed class LanguagesTests
{
    [Theory]
    [InlineData(null, "ar-EG", "auto", "ar")]
    [InlineData("auto", "fr-FR", "auto", "en")]
    [InlineData("AR", "en-US", "ar", "ar")]
    [InlineData("en-GB", "ar-SA", "en", "en")]
    [InlineData("th", "ar-SA", "auto", "ar")]
    public void The_setting_resolves_to_a_shipped_language(string? setting, string windows, string normalized, string resolved)
    {
        Assert.Equal(normalized, Languages.Normalize(setting));
        Assert.Equal(resolved, Languages.Resolve(setting, CultureInfo.GetCultureInfo(windows)).Code);
    }

    [Fact]
    public void Arabic_is_right_to_left_and_unknown_codes_fall_back_to_English()
    {
        Assert.Equal(["en", "ar"], Languages.All.Select(l => l.Code));
        Assert.True(Languages.Get("ar").IsRtl);
        Assert.False(Languages.Get("en").IsRtl);
        Assert.Null(Languages.Find("xaml"));
        Assert.Equal("en", Languages.Get("zz").Code);
    }
}
