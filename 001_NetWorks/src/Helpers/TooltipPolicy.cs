/*
 * A class handler on every FrameworkElement sees each tooltip before it opens, and marking the
 * event handled stops the tooltip from showing.
 */
using System.Windows;
using System.Windows.Controls;
using NetWorks.Views;

namespace NetWorks.Helpers
{
    /// <summary>
    /// One global, app-wide switch for tooltips: a single class handler guards every
    /// ToolTipOpening event and suppresses it while tooltips are turned off. The tray
    /// context menu window is exempt.
    /// </summary>
    public static class TooltipPolicy
    {
        /// <summary>Registers the app-wide class handler. Call once from App startup, before the first window renders.</summary>
        public static void Register()
        {
            EventManager.RegisterClassHandler(typeof(FrameworkElement),
                ToolTipService.ToolTipOpeningEvent,
                new ToolTipEventHandler(OnToolTipOpening));
        }

        private static void OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // ShowTooltips is read on every opening, so toggling it applies to the next tooltip
            // without registering again.
            if (AppMode.ShowTooltips) return;
            // Senders that are not in any window get null here and are suppressed.
            var window = sender is DependencyObject d ? Window.GetWindow(d) : null;
            if (window is TrayContextMenuWindow) return; // Tray menu keeps its tooltips.
            e.Handled = true; // Suppress this opening: no tooltip shows.
        }
    }
}
