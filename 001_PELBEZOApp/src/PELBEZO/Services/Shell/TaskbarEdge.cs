/*
 * Names the four screen edges a taskbar can sit along.
 */
namespace Pelbezo.App.Services.Shell;

public enum TaskbarEdge { Left, Top, Right, Bottom }
