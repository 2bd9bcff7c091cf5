/*
 * Generic repository contract for BaseEntity<TKey> types. Reads take a predicate, a TrackingMode
 * that defaults to NoTracking, and optional include expressions. Add, Update and Delete(entity)
 * return at once, and the tests persist them with the unit of work's SaveChangesAsync.
 */
using System.Linq.Expressions;
using RalneRex.Src.Database.Entity;

namespace RalneRex.Src.Database.Repository;

public interface IBaseRepository<TEntity, TKey> where TEntity : BaseEntity<TKey>
{
    Task<TEntity> Get(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    Task<List<TEntity>> GetWithPagination(Expression<Func<TEntity, bool>> predicate, int skip, int take, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    /// <summary>
    /// Pages are numbered from 1, so page 2 of size 1 skips one row; a page number and size of 0
    /// return every match.
    /// </summary>
    Task<List<TEntity>> GetWithPagination(Expression<Func<TEntity, bool>> predicate, long pageNumber, long pageSize, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    Task<int> Count(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    /// <summary>
    /// Returns the latest added row, which the tests show to be the last one inserted.
    /// </summary>
    Task<TEntity> GetLastItem(CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    Task<List<TEntity>> GetAll(CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    Task<List<TEntity>> GetAll(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    Task<List<TEntity>> GetAll(Expression<Func<TEntity, bool>> predicate, int skip, int take, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    Task Delete(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes);

    /// <summary>
    /// queryBuilder is a filter string from QueryBuilderUtils.BuildQuery, or empty for none. The
    /// second tuple item counts every match before paging. Rows sort by CreateDate ascending unless
    /// sortBy or sortDescending is given, and null page values return every match.
    /// </summary>
    Task<Tuple<List<TEntity>, int>> GetListingWithPagination(string queryBuilder, Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>>[] includes, long? pageNumber, long? pageSize, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, Expression<Func<TEntity, object>>? sortBy = null, bool sortDescending = false);

    void Delete(TEntity obj);

    /// <summary>
    /// Returns the id of the deleted row.
    /// </summary>
    Task<TKey> Delete(TKey id, CancellationToken cancellationToken);

    TEntity Update(TEntity obj);

    TEntity Add(TEntity obj);
}
