/*
 * Shows toast notifications through ToastWindow on the UI thread, unless the user has turned
 * toasts off in the settings.
 */
using System;
using System.Windows;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Views;

namespace NetWorks.Services;

public class NotificationService
{
    public static NotificationService Instance { get; } = new NotificationService();

    public void Show(string title, string message, NotificationType type, Action? onClick = null)
    {
        if (!SettingsManager.Current.EnableToasts) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        dispatcher.BeginInvoke(() =>
        {
            try
            {
                new ToastWindow(title, message, type) { OnClicked = onClick }.Show();
            }
            catch (Exception ex)
            {
                _ = LogService.Instance.WriteLogAsync("Toast failed: " + ex.Message, LogLevel.WARNING);
            }
        });
    }
}
