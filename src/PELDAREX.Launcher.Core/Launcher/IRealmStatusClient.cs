/*
 * Fetches one realm status snapshot, which can be cancelled through the supplied token.
 */
namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>Non-authoritative status transport.</summary>
public interface IRealmStatusClient
{
    Task<RealmStatusSnapshot> GetAsync(CancellationToken cancellationToken);
}
