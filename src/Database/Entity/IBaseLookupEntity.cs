/*
 * Lookup row shape: typed Id, English and Farsi names, active flag.
 */
namespace RalneRex.Src.Database.Entity;

public interface IBaseLookupEntity<T>
{
    T Id { get; set; }

    string Name { get; set; }

    string FarsiName { get; set; }

    bool IsActive { get; set; }
}
