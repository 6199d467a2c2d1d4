/*
 * Lists three toast kinds: completed, failed, and queue finished.
 */
namespace Pelbezo.App.Services.Shell;

public enum ToastKind { Completed, Failed, QueueFinished }
