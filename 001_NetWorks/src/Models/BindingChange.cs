/*
 * Holds a binding's identity and its enabled state before and after a change.
 */
namespace NetWorks.Models
{
    public readonly record struct BindingChange(string ComponentId, string DisplayName, bool From, bool To);
}
