/*
 * Holds an extension's connection state, plus optional version and last-contact time in UTC.
 */
namespace Pelbezo.App.ViewModels.Settings;

using Pelbezo.App.Views.Shell;

public sealed record ExtensionStatus(ExtensionConnectionState State, string? Version = null, DateTime? LastContactUtc = null);
