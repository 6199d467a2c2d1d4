namespace Pelbezo.Core.Models;

/// <summary>What to do when a download's target file already exists. In Models because the file-info dialog,
/// which imports no settings namespace, compares against it.</summary>
public enum DuplicateAction
{
    Ask = 0,
    Rename = 1,
    AddNew = Rename,
    Overwrite = 2,
}
