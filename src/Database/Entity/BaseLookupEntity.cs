/*
 * Holds the shared columns of enum-backed lookup rows; new rows start active.
 */
namespace RalneRex.Src.Database.Entity;

public abstract class BaseLookupEntity<T> : IBaseLookupEntity<T>
{
    public T Id { get; set; }

    public string Name { get; set; }

    public string FarsiName { get; set; }

    public bool IsActive { get; set; } = true;
}
