/*
 * Statuses the server reports for itself and for each build.
 */
namespace Draco.Core.Remote
{
    public enum ServerStatus
    {
        Spawning,
        Running,
        Stopping
    }

    public enum BuildStatus
    {
        Idle,
        Building,
        Succeeded,
        Failed
    }
}
