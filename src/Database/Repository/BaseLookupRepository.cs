/*
 * Generic read-only lookup repository over an EF Core DbContext. The constructor gets the entity's
 * DbSet once, and Get returns the row whose Id equals the key, or null if there is none.
 */
using RalneRex.Src.Database.Entity;
using Microsoft.EntityFrameworkCore;

namespace RalneRex.Src.Database.Repository
{
    public abstract class BaseLookupRepository<TEntity, TKey, TContext>
        : IBaseLookupRepository<TEntity, TKey>
        where TEntity : BaseLookupEntity<TKey>
        where TContext : DbContext
    {
        private readonly DbSet<TEntity> _entities;

        protected BaseLookupRepository(TContext context)
        {
            _entities = context.Set<TEntity>();
        }

        public Task<TEntity?> Get(
            TKey id,
            CancellationToken cancellationToken)
        {
            // The query runs untracked, so changes made to a returned entity are not picked up by
            // a later SaveChanges.
            return _entities
                .AsNoTracking()
                .FirstOrDefaultAsync(entity => entity.Id!.Equals(id), cancellationToken);
        }
    }
}
