/*
 * Defines a base entity keyed by long, reusing the generic base.
 */
namespace RalneRex.Src.Database.Entity;

public abstract class BaseEntity : BaseEntity<long>, IBaseEntity<long>;
