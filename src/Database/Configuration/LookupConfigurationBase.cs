/*
 * Configures a lookup table whose rows mirror an enum: the key, two required unique name columns
 * of at most 100 characters, and seed data built from the enum's members. Derived configurations
 * call SeedFromEnum from their entity builder.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RalneRex.Src.Database.Entity;
using RalneRex.Src.Utils;

namespace RalneRex.Src.Database.Configuration;

public abstract class LookupConfigurationBase
{
    protected void SeedFromEnum<TEntity, TEnum>(EntityTypeBuilder<TEntity> builder)
        where TEntity : BaseLookupEntity<TEnum>, new()
        where TEnum : struct, Enum
    {
        builder.HasKey(x => x.Id);

        builder.Property(t => t.Name).IsRequired().HasMaxLength(100);
        builder.Property(t => t.FarsiName).IsRequired().HasMaxLength(100);

        builder.HasIndex(t => t.Name).IsUnique();
        builder.HasIndex(t => t.FarsiName).IsUnique();

        // Each enum member becomes one active seeded row, keyed by the enum value itself, with
        // Name set to the member's identifier.
        var values = Enum.GetValues(typeof(TEnum)).Cast<TEnum>();
        var seedEntities = values.Select(value =>
        {
            var entity = new TEntity();
            entity.Id = value;
            entity.Name = value.ToString();
            entity.FarsiName = EnumFormatting.GetEnumDescription(value);
            entity.IsActive = true;
            return entity;
        }).ToArray();

        builder.HasData(seedEntities);
    }
}
