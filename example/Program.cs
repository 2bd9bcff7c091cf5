/*
 * Runs a small web API over a SQLite file using the RalneRex building blocks. Scoped repositories
 * and a unit of work share one ShopContext per request. The schema is created before the app
 * starts serving, and ExceptionHandlingMiddleware turns thrown exceptions into JSON replies. POST
 * /products validates and saves a product, GET /products turns the query string into a filter and
 * pages the result, and GET /levels/{id} reads a seeded lookup row.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RalneRex.Src.Database.Configuration;
using RalneRex.Src.Database.Entity;
using RalneRex.Src.Database.Repository;
using RalneRex.Src.Env;
using RalneRex.Src.Exceptions;
using RalneRex.Src.GarralinLog;
using RalneRex.Src.Middlewares;
using RalneRex.Src.Patterns.Uow;
using RalneRex.Src.Utils;

var builder = WebApplication.CreateBuilder(args);
EnvironmentInfo.Add(builder.Environment.EnvironmentName, builder.Environment.IsProduction());
builder.Services.AddEndpointsApiExplorer();
builder.Services.RegisterSwagger("RalneRex example", "v1");
// Builds the static log producer from configuration, so failures handled by the middleware can be
// sent to the log topic.
builder.Services.RegisterGarralinLog(builder.Configuration);
builder.Services.AddDbContext<ShopContext>(options => options.UseSqlite("Data Source=example.db"));
// All three are scoped, so within one request the repository and the unit of work get the same
// ShopContext; that is why the Add in the POST endpoint is written by the later SaveChangesAsync.
builder.Services.AddScoped<IBaseRepository<Product, long>, ProductRepository>();
builder.Services.AddScoped<IBaseLookupRepository<ProductLevel, Level>, LevelRepository>();
builder.Services.AddScoped<IUnitOfWorkBase, ShopUnitOfWork>();

var app = builder.Build();
// ShopContext is scoped, so it is resolved from a scope made for this call; EnsureCreated creates
// the tables and the seeded level rows if the database file lacks them.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ShopContext>().Database.EnsureCreated();

app.UseSwagger();
app.UseMiddleware<ExceptionHandlingMiddleware>();

app.MapPost("/products", async (Product product, IBaseRepository<Product, long> products, IUnitOfWorkBase unitOfWork, CancellationToken cancellationToken) =>
{
    // Null, empty and whitespace-only names are rejected before anything is staged.
    if (string.IsNullOrWhiteSpace(product.Name))
        throw new BadRequestException("Name is required.", Guid.NewGuid());
    products.Add(product);
    await unitOfWork.SaveChangesAsync(cancellationToken);
    return Results.Created($"/products/{product.Id}", product);
});

app.MapGet("/products", async (HttpRequest request, long? pageNumber, long? pageSize, IBaseRepository<Product, long> products, CancellationToken cancellationToken) =>
{
    // Every query key other than pageNumber and pageSize becomes a filter, so
    // ?contains_Name=ap&pageNumber=2 yields the single entry contains_Name = ap.
    var filters = request.Query
        .Where(q => q.Key is not nameof(pageNumber) and not nameof(pageSize))
        .ToDictionary(q => q.Key, q => q.Value.ToString());
    var (items, total) = await products.GetListingWithPagination(QueryBuilderUtils.BuildQuery(filters), p => true, [], pageNumber, pageSize, cancellationToken);
    return new { items, total };
});

app.MapGet("/levels/{id}", async (Level id, IBaseLookupRepository<ProductLevel, Level> levels, CancellationToken cancellationToken) =>
    await levels.Get(id, cancellationToken) is { } level ? Results.Ok(level) : Results.NotFound());

app.Run();

public enum Level
{
    [Description("پایه")] Basic = 1,
    [Description("ویژه")] Premium = 2
}

public class ProductLevel : BaseLookupEntity<Level>;

public class Product : BaseEntity
{
    public string Name { get; set; } = "";
}

public class ProductLevelConfiguration : LookupConfigurationBase, IEntityTypeConfiguration<ProductLevel>
{
    public void Configure(EntityTypeBuilder<ProductLevel> builder) => SeedFromEnum<ProductLevel, Level>(builder);
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.ApplyConfiguration(new ProductLevelConfiguration()).Entity<Product>();
}

public class ProductRepository(ShopContext context) : BaseRepository<Product, long, ShopContext>(context);

public class LevelRepository(ShopContext context) : BaseLookupRepository<ProductLevel, Level, ShopContext>(context);

public class ShopUnitOfWork(ShopContext context) : UnitOfWorkBase<ShopContext>(context);
