/*
 * Reads one lookup row by key, giving null when no row matches.
 */
using RalneRex.Src.Database.Entity;

namespace RalneRex.Src.Database.Repository;

public interface IBaseLookupRepository<TEntity, TKey> where TEntity : BaseLookupEntity<TKey>
{
    Task<TEntity?> Get(TKey id, CancellationToken cancellationToken);
}
