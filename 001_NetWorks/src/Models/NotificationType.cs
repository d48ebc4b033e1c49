/*
 * The kind of a toast notification; ToastWindow picks its icon and colour from it.
 */
namespace NetWorks.Models;

public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error
}
