/*
 * Exposes one parameterless operation for synchronizing directory users, which returns void rather
 * than a Task.
 */
namespace Services;

public interface ISyncService
{
    void SyncDirectoryUsers();
}
