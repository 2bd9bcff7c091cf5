/*
 * Implements generic data access over one EF Core DbSet for entities keyed by TKey. Each query
 * method starts from ApplyTracking, which picks the change-tracking mode, then ApplyIncludes,
 * which turns lambda navigation paths into dotted include strings, before filtering, ordering and
 * paging. Add, Update and the Delete overloads only change tracked state in the shared context,
 * and nothing reaches the database until that context saves changes.
 */
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace RalneRex.Src.Database.Repository;

public abstract class BaseRepository<TEntity, TKey, TContext> : IBaseRepository<TEntity, TKey>
    where TEntity : RalneRex.Src.Database.Entity.BaseEntity<TKey>
    where TContext : DbContext
{
    /// <summary>
    /// Shared with derived repositories; Update goes through it rather than through the set.
    /// </summary>
    protected readonly TContext _context;
    private readonly DbSet<TEntity> entities;

    protected BaseRepository(TContext context)
    {
        this._context = context;
        this.entities = context.Set<TEntity>();
    }

    // unwrap Convert/Quote wrappers to find real expressions
    private static Expression StripQuotes(Expression e)
    {
        // The loop handles nested wrappers, for example a Quote around a Convert.
        while (e is UnaryExpression u && (u.NodeType == ExpressionType.Quote || u.NodeType == ExpressionType.Convert || u.NodeType == ExpressionType.ConvertChecked))
            e = u.Operand;

        return e;
    }

    // build "A.B.C" from a[.B[.C]]
    private static string BuildIncludePath(Expression expr)
    {
    
        // Walks the expression from the innermost node outward, yielding member names in access
        // order; for x => x.Orders.Select(o => o.Items) it yields Orders then Items, giving
        // Orders.Items.
        IEnumerable<string> Segments(Expression e)
        {
            switch (e)
            {
                case MemberExpression me:
                    return Segments(me.Expression).Concat(new[] { me.Member.Name });

                // A Convert appears when a value-type member is boxed to object by the include
                // lambda's return type.
                case UnaryExpression ue when (ue.NodeType == ExpressionType.Convert || ue.NodeType == ExpressionType.ConvertChecked || ue.NodeType == ExpressionType.Quote):
                    return Segments(ue.Operand);

                // Select is how a path continues through a collection: the source gives the
                // collection's segments and the selector lambda's body gives the rest.
                case MethodCallExpression mce when mce.Method.Name == nameof(Enumerable.Select) && mce.Arguments.Count == 2:
                    var source = Segments(mce.Arguments[0]);
                    var selector = (StripQuotes(mce.Arguments[1]) as LambdaExpression)!.Body;
                    var sel = Segments(selector);
                    return source.Concat(sel);

                case ParameterExpression:
                    return [];

                default:
                    // Unrecognised nodes such as constants or other method calls contribute
                    // nothing, which can leave an empty path.
                    return [];
            }
        }

        var parts = Segments(expr).Where(s => !string.IsNullOrWhiteSpace(s));
        return string.Join(".", parts);
    }

    // split, reassemble with EF's "A.B.C", dedupe
    private IQueryable<TEntity> ApplyIncludes(IQueryable<TEntity> query, params Expression<Func<TEntity, object>>[] includes)
    {
        // Null or empty includes leave the query unchanged.
        if (includes is { Length: > 0 })
        {
            // Blank paths are dropped and duplicates removed, so two lambdas naming the same path
            // include it once.
            var paths = includes
                .Select(e => BuildIncludePath(e.Body))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct()
                .ToArray();

            foreach (var path in paths)
                query = query.Include(path);
        }

        return query;
    }

    /// <summary>
    /// Values outside the three named modes fall back to no tracking, the same as the public
    /// methods' default.
    /// </summary>
    private IQueryable<TEntity> ApplyTracking(TrackingMode tracking) => tracking switch
    {
        TrackingMode.Track => this.entities.AsQueryable(),
        TrackingMode.NoTracking => this.entities.AsNoTracking(),
        TrackingMode.NoTrackingWithIdentityResolution => this.entities.AsNoTrackingWithIdentityResolution(),
        _ => this.entities.AsNoTracking()
    };

    /// <summary>
    /// Returns the first match in whatever order the store yields, or null when nothing matches.
    /// </summary>
    public virtual async Task<TEntity> Get(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        var query = this.ApplyIncludes(this.ApplyTracking(tracking), includes);
        return await query.Where(predicate).FirstOrDefaultAsync(cancellationToken);
    }

    public virtual async Task<List<TEntity>> GetWithPagination(Expression<Func<TEntity, bool>> predicate, int skip, int take, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        var query = this.ApplyIncludes(this.ApplyTracking(tracking), includes);
        return await query.Where(predicate).Skip(skip).Take(take).ToListAsync(cancellationToken);
    }

    public virtual async Task<List<TEntity>> GetWithPagination(Expression<Func<TEntity, bool>> predicate, long pageNumber, long pageSize, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        // Out-of-range input is corrected rather than rejected: page 0 becomes page 1 and a page
        // size of 0 becomes 10.
        if (pageNumber < 1)
            pageNumber = 1;

        if (pageSize < 1)
            pageSize = 10;

        var query = this.ApplyIncludes(this.ApplyTracking(tracking), includes);
        // Page numbers are 1-based, so page 3 of size 10 skips 20 rows and takes 10.
        return await query.Where(predicate).Skip((int)(pageSize * (pageNumber - 1))).Take((int)pageSize).ToListAsync(cancellationToken);
    }

    public virtual async Task<int> Count(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        var query = this.ApplyIncludes(this.ApplyTracking(tracking), includes);
        return await query.Where(predicate).CountAsync(cancellationToken);
    }

    public virtual async Task<TEntity> GetLastItem(CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        var query = this.ApplyIncludes(this.ApplyTracking(tracking), includes);
        // Last means the highest Id, not the most recent row by date.
        return await query.OrderByDescending(u => u.Id).FirstOrDefaultAsync(cancellationToken);
    }

    public virtual async Task<List<TEntity>> GetAll(CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        var query = this.ApplyIncludes(this.ApplyTracking(tracking), includes);
        return await query.OrderByDescending(u => u.Id).ToListAsync(cancellationToken);
    }

    public virtual async Task<List<TEntity>> GetAll(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        var query = this.ApplyIncludes(this.ApplyTracking(tracking), includes);
        return await query.Where(predicate).OrderByDescending(u => u.Id).ToListAsync(cancellationToken);
    }

    public virtual async Task<List<TEntity>> GetAll(Expression<Func<TEntity, bool>> predicate, int skip, int take, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        var query = this.ApplyIncludes(this.ApplyTracking(tracking), includes);
        // Ordering by Id descending before Skip and Take keeps pages stable, highest Id first.
        return await query.Where(predicate).OrderByDescending(u => u.Id).Skip(skip).Take(take).ToListAsync(cancellationToken);
    }

    public virtual async Task Delete(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken, TrackingMode tracking = TrackingMode.NoTracking, params Expression<Func<TEntity, object>>[] includes)
    {
        // Matches are loaded first because removal works on instances; with the default
        // no-tracking mode they are detached, and RemoveRange attaches them as Deleted.
        var matches = await this.ApplyIncludes(this.ApplyTracking(tracking), includes).Where(predicate).ToListAsync(cancellationToken);
        this.entities.RemoveRange(matches);
    }

    public virtual async Task<Tuple<List<TEntity>, int>> GetListingWithPagination(
        string queryBuilder,
        Expression<Func<TEntity, bool>> predicate,
        Expression<Func<TEntity, object>>[] includes,
        long? pageNumber,
        long? pageSize,
        CancellationToken cancellationToken,
        TrackingMode tracking = TrackingMode.NoTracking,
        Expression<Func<TEntity, object>> sortBy = null,
        bool sortDescending = false)
    {
        // A blank dynamic filter becomes the Dynamic LINQ expression 1=1, which matches every row,
        // leaving only the predicate to filter.
        if (string.IsNullOrWhiteSpace(queryBuilder))
            queryBuilder = "1=1";

        // Null counts as missing, so a null page number falls back to page 1 and a null size to
        // 10.
        if (pageNumber is null or < 1)
            pageNumber = 1L;

        if (pageSize is null or < 1)
            pageSize = 10L;

        // The string filter is parsed at runtime by System.Linq.Dynamic.Core and combined with the
        // typed predicate; a row must satisfy both.
        var baseQuery = this.ApplyTracking(tracking)
            .Where(queryBuilder)
            .Where(predicate);

        baseQuery = this.ApplyIncludes(baseQuery, includes);

        // Without sortBy, rows are ordered by CreateDate in the direction asked.
        IOrderedQueryable<TEntity> ordered;
        if (sortBy is not null)
            ordered = sortDescending ? baseQuery.OrderByDescending(sortBy) : baseQuery.OrderBy(sortBy);
        else
            ordered = sortDescending ? baseQuery.OrderByDescending(x => x.CreateDate) : baseQuery.OrderBy(x => x.CreateDate);

        var result = await ordered
            .Skip((int)(pageSize * (pageNumber - 1)))
            .Take((int)pageSize)
            .ToListAsync(cancellationToken);

        // Counted on the filtered but unpaged query, so it is the total number of matches across
        // all pages, not the page length.
        var count = await baseQuery.CountAsync(cancellationToken);
        return Tuple.Create(result, count);
    }

    /// <summary>
    /// Marks the given instance Deleted; the row is removed when the context saves.
    /// </summary>
    public virtual void Delete(TEntity obj)
    {
        this.entities.Remove(obj);
    }

    public virtual async Task<TKey> Delete(TKey id, CancellationToken cancellationToken)
    {
        // Queried with tracking so the found instance can be marked Deleted; the id is returned
        // whether or not a row existed.
        var existing = await this.entities.FirstOrDefaultAsync(e => e.Id.Equals(id), cancellationToken);
        if (existing != null)
            this.entities.Remove(existing);

        return id;
    }

    public virtual TEntity Update(TEntity obj)
    {
        // Context-level Update attaches the object and marks it Modified, so all its columns are
        // written on save, along with reachable entities.
        this._context.Update(obj);
        return obj;
    }

    public virtual TEntity Add(TEntity obj)
    {
        // Marks the object Added; it is inserted when the context saves.
        this.entities.Add(obj);
        return obj;
    }
}
