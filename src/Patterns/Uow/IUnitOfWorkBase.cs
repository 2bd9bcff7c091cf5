/*
 * Unit of work over one context: explicit transactions, saving changes, and running a stored
 * procedure whose rows are read as T.
 */
using RalneRex.Src.Patterns.Uow.DTOs;

namespace RalneRex.Src.Patterns.Uow;

public interface IUnitOfWorkBase
{
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);

    Task CommitTransactionAsync(CancellationToken cancellationToken = default);

    Task RollbackTransactionAsync(CancellationToken cancellationToken = default);

    Task SaveChangesAsync(CancellationToken cancellationToken);

    Task<List<T>> CallSPAsync<T>(BaseSPRequestDto dto, string spName, CancellationToken ct) where T : class;
}
