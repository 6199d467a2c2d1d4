using System;
using System.Diagnostics.CodeAnalysis;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Views.Dialogs;

/// <summary>What the dialog resolved to: the action taken, the download request and whether to overwrite.</summary>
/// <remarks>
/// The <see cref="Action"/> the user took is carried alongside the request rather than being
/// re-derived by every caller.
/// </remarks>
public sealed record FileInfoResult(
    FileInfoAction Action, NewDownloadRequest Request, bool Overwrite);
