/*
 * Defines notification modes; Active shares Full's value, so the two compare equal.
 */
namespace Pelbezo.App.Services.Shell;

public enum NotifyMode { Full, Silent, Suppressed, Active = Full }
