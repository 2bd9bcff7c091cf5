/*
 * Test model for the data tests: a Level enum seeded into LevelEntity, a Product with an optional
 * Category, and a ShopContext that OnSqlite opens on its own in-memory SQLite database.
 */
using System.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RalneRex.Src.Database.Configuration;
using RalneRex.Src.Database.Entity;
using RalneRex.Src.Database.Repository;
using RalneRex.Src.Patterns.Uow;

namespace RalneRex.Tests;

public enum Level
{
    [Description("کم")] Low = 1,
    /// <summary>
    /// Has no Description, so seeding uses the member name as its FarsiName.
    /// </summary>
    Medium = 2,
    [Description("زیاد")] High = 3
}

public class LevelEntity : BaseLookupEntity<Level>;

public class Category : BaseEntity
{
    public string Name { get; set; } = "";
}

public class Product : BaseEntity
{
    public string Name { get; set; } = "";
    public long? CategoryId { get; set; }
    public Category? Category { get; set; }
}

public class LevelConfiguration : LookupConfigurationBase, IEntityTypeConfiguration<LevelEntity>
{
    public void Configure(EntityTypeBuilder<LevelEntity> builder) => SeedFromEnum<LevelEntity, Level>(builder);
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();

    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.ApplyConfiguration(new LevelConfiguration()).Entity<Product>();

    public static ShopContext OnSqlite()
    {
        // An in-memory SQLite database exists only while its connection is open, so the connection
        // is opened here and passed in rather than a connection string.
        var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        var context = new ShopContext(new DbContextOptionsBuilder<ShopContext>().UseSqlite(connection).Options);
        // Creates the tables and inserts the seeded level rows.
        context.Database.EnsureCreated();
        return context;
    }
}

public class ProductRepository(ShopContext context) : BaseRepository<Product, long, ShopContext>(context);

public class LevelRepository(ShopContext context) : BaseLookupRepository<LevelEntity, Level, ShopContext>(context);

public class ShopUnitOfWork(ShopContext context) : UnitOfWorkBase<ShopContext>(context);
