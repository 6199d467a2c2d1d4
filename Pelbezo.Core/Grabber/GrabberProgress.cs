namespace Pelbezo.Core.Grabber;

/// <summary>Where a scan is: pages read of pages known so far, links found, and the page being read.</summary>
public sealed record GrabberProgress(int PagesDone, int PagesTotal, int LinksFound, string CurrentUrl);
