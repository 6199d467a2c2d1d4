namespace Pelbezo.App.ViewModels.Main;

/// <summary>Free bytes on a drive and the drive's display label.</summary>
public readonly record struct DriveSpace(long FreeBytes, string Label);
