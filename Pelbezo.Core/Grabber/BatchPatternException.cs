namespace Pelbezo.Core.Grabber;

/// <summary>A batch pattern that stands for no list of addresses; the message names what is wrong in English.</summary>
public sealed class BatchPatternException(string message) : Exception(message);
