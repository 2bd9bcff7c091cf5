/*
 * Base for entities keyed by TKey, carrying creation and modification timestamps.
 */
namespace RalneRex.Src.Database.Entity;

public abstract class BaseEntity<TKey> : IBaseEntity<TKey>
{
    public TKey Id { get; set; } = default!;

    public DateTime CreateDate { get; set; }

    public DateTime? ModifiedDate { get; set; }
}
