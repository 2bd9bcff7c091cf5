/*
 * Wraps a DbContext as a unit of work that manages at most one open database transaction, stamps
 * audit dates before saving, and runs stored procedures that return untracked rows. The
 * transaction field is shared state: BeginTransactionAsync opens it once, and
 * CommitTransactionAsync or RollbackTransactionAsync close and clear it. Calls are expected in the
 * order begin, save, then commit or rollback. Rollback also clears the change tracker, so
 * discarded entity changes are not written by a later save. The context is owned here and is
 * disposed together with this object.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using RalneRex.Src.Database.Entity;
using RalneRex.Src.Patterns.Uow.DTOs;


namespace RalneRex.Src.Patterns.Uow;

public abstract class UnitOfWorkBase<TContext> : IUnitOfWorkBase, IDisposable where TContext : DbContext
{
    private readonly TContext _context;
    private IDbContextTransaction? _transaction;

    protected UnitOfWorkBase(TContext context)
    {
        _context = context;
    }

    public virtual async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // Reuses the active transaction when nested calls occur within one scope.
        if (_transaction == null)
            _transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
    }

    /// <summary>
    /// Commit without a prior begin does nothing; clearing the field afterwards lets the next
    /// BeginTransactionAsync start a fresh transaction.
    /// </summary>
    public virtual async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
    {
        if (_transaction != null)
        {
            await _transaction.CommitAsync(cancellationToken);
            await _transaction.DisposeAsync();
            _transaction = null;
        }
    }

    public virtual async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
    {
        // The finally block runs even if the rollback throws, so the transaction is still disposed
        // and the tracker cleared.
        try
        {
            if (_transaction != null)
                await _transaction.RollbackAsync(cancellationToken);
        }
        finally
        {
            if (_transaction != null)
                await _transaction.DisposeAsync();
            _transaction = null;
            _context.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// For added or modified entities that implement IBaseEntity&lt;&gt; with any type argument,
    /// sets CreateDate on added rows to UTC time and ModifiedDate on modified rows to local time,
    /// then saves.
    /// </summary>
    public virtual async Task SaveChangesAsync(CancellationToken cancellationToken)
    {
        // Both times are read once, so every entry in one save gets the same stamp.
        DateTime utcTime = DateTime.UtcNow;
        DateTime localTime = DateTime.Now;

        var entries = _context.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified);

        foreach (var entry in entries)
        {
            bool isTrackedEntity = entry.Entity.GetType().GetInterfaces()
                .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IBaseEntity<>));
            if (isTrackedEntity)
            {
                var property = entry.State == EntityState.Added
                    ? "CreateDate"
                    : "ModifiedDate";

                // Entities whose model has no such property are skipped instead of failing on
                // entry.Property.
                if (entry.Metadata.FindProperty(property) != null)
                {
                    entry.Property(property).CurrentValue = entry.State == EntityState.Added
                        ? utcTime
                        : localTime;
                }
            }
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The _disposed flag makes repeated Dispose calls harmless; managed resources are released
    /// only when disposing is true.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _transaction?.Dispose();
                _context.Dispose();
            }

            _disposed = true;
        }
    }


    public virtual void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    private bool _disposed = false;


    public async Task<List<T>> CallSPAsync<T>(BaseSPRequestDto dto, string spName, CancellationToken ct)
        where T : class
    {
        var (skip, take, where, order) = this.CreateSpParameters(dto);
        // Closing brackets in the name are doubled to stay inside the bracketed identifier, e.g.
        // a]b becomes [dbo].[a]]b]; the four parameters are always passed in this order.
        var sql = "EXEC [dbo].[" + spName.Replace("]", "]]") + "] @Skip, @Take, @Where, @Order";
        // Rows map to the entity set for T and are read without change tracking.
        return await _context.Set<T>().FromSqlRaw(sql, [skip, take, where, order]).AsNoTracking().ToListAsync(ct);
    }
    private (SqlParameter skip, SqlParameter take, SqlParameter where, SqlParameter order) CreateSpParameters(BaseSPRequestDto dto)
    {
        var skip = new SqlParameter("@Skip", dto.Skip ?? (object)DBNull.Value);
        var take = new SqlParameter("@Take", dto.Take ?? (object)DBNull.Value);
        // Blank or whitespace Where and Order values become DBNull; others are trimmed.
        var whereValue = string.IsNullOrWhiteSpace(dto.Where) ? null : dto.Where.Trim();
        var orderValue = string.IsNullOrWhiteSpace(dto.Order) ? null : dto.Order.Trim();
        var where = new SqlParameter("@Where", whereValue ?? (object)DBNull.Value);
        var order = new SqlParameter("@Order", orderValue ?? (object)DBNull.Value);
        return new(skip, take, where, order);
    }
}
