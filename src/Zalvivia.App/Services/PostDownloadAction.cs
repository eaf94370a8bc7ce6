/*
 * What to do once every download has finished, chosen in the main window's status bar.
 */
namespace Zalvivia.App.Services;

public enum PostDownloadAction
{
    None,
    Sleep,
    Hibernate,
    Shutdown,
    Restart,
    CloseApp
}
