/*
 * Gives callers one way into adapter undo: HasHistory checks for a saved snapshot, ButtonText
 * follows the app mode, and Show runs the dialog modally and returns whether settings were
 * restored.
 */
using System.Windows;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views;

// Entry point for adapter undo actions: shows the revert picker and announces
// a successful revert.
public static class AdapterRevertFlow
{
    public static bool HasHistory(NetworkAdapterInfo adapter)
        => AdapterSnapshotService.Default.Latest(adapter.Id, adapter.Name) != null;

    public static string ButtonText => AppMode.ShowRevertHistory ? "Revert..." : "Undo last change";

    public static bool Show(Window? owner, NetworkAdapterInfo adapter)
    {
        var dlg = new RevertSnapshotWindow(adapter);
        if (owner != null) dlg.Owner = owner;
        dlg.ShowDialog();

        // Reverted is set only after a successful apply, so cancelling or failing shows nothing;
        // clicking the notice navigates to "IP".
        if (dlg.Reverted)
        {
            NotificationService.Instance.Show(
                "Settings Reverted",
                $"{adapter.Name}: back to {dlg.RestoredText}.",
                NotificationType.Success,
                () => AppNavigation.NavigateTo("IP"));
        }

        return dlg.Reverted;
    }
}
