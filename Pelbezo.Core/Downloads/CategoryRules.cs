using Pelbezo.Core.Models;

namespace Pelbezo.Core.Downloads;

/// <summary>Which category a file belongs to, by its extension. Categories the user made are tried before the
/// built-ins, so one made for an extension a built-in also lists takes it over.</summary>
public static class CategoryRules
{
    /// <summary>The key of the category listing the file's extension; General when none does.</summary>
    public static string Resolve(IReadOnlyList<Category> categories, string fileName)
    {
        string ext = DownloadFileNames.GetExtension(Path.GetFileName(fileName ?? ""));
        if (ext.Length == 0)
            return Category.GeneralKey;
        foreach (Category category in categories.Where(c => !c.BuiltIn).Concat(categories.Where(c => c.BuiltIn)))
        {
            if (category.Extensions.Any(pattern => Matches(pattern, ext)))
                return category.Key;
        }
        return Category.GeneralKey;
    }

    /// <summary>The category with this key (any case), or null.</summary>
    public static Category? Find(IReadOnlyList<Category> categories, string key) =>
        categories.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>An extension as the category editor stores it: lower case, no dot, '*' standing for any run of
    /// characters ("r*" takes the numbered parts of a split archive).</summary>
    private static bool Matches(string pattern, string ext)
    {
        string p = pattern.Trim().TrimStart('*').TrimStart('.');
        if (p.Length == 0)
            return false;
        if (!p.Contains('*'))
            return string.Equals(p, ext, StringComparison.OrdinalIgnoreCase);
        return System.Text.RegularExpressions.Regex.IsMatch(ext,
            "^" + System.Text.RegularExpressions.Regex.Escape(p).Replace("\\*", ".*") + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
