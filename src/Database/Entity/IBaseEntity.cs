/*
 * Contract for any entity exposing a settable Id of type TKey.
 */
namespace RalneRex.Src.Database.Entity;

public interface IBaseEntity<TKey>
{
    TKey Id { get; set; }
}
