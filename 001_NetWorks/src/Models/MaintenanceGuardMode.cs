/*
 * How the maintenance guard keeps the machine awake: for a set number of minutes, or until it is
 * stopped (then capped at MaintenanceGuardMaxSafetyHours).
 */
namespace NetWorks.Models
{
    public enum MaintenanceGuardMode
    {
        Timed = 0,
        UntilStopped
    }
}
