/*
 * Exercises the repository, listing, transaction, lookup and stored-procedure code against the
 * test ShopContext. xUnit builds a new instance per test, so each test gets a fresh in-memory
 * database from the _context field. Tests clear the change tracker before reading back, so results
 * come from the database rather than from tracked objects.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using RalneRex.Src.Database.Repository;
using RalneRex.Src.Patterns.Uow.DTOs;
using RalneRex.Src.Utils;
using RalneRex.Stubs;

namespace RalneRex.Tests;

public class DataTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly ShopContext _context = ShopContext.OnSqlite();
    private readonly ProductRepository _products;
    private readonly ShopUnitOfWork _unitOfWork;

    public DataTests()
    {
        _products = new ProductRepository(_context);
        _unitOfWork = new ShopUnitOfWork(_context);
    }

    /// <summary>
    /// Stages one product per name, saves them all in one call and returns the tracked objects with
    /// their Ids filled in.
    /// </summary>
    private async Task<Product[]> AddAsync(params string[] names)
    {
        var added = names.Select(name => _products.Add(new Product { Name = name })).ToArray();
        await _unitOfWork.SaveChangesAsync(None);
        return added;
    }

    private static string[] Names(IEnumerable<Product> products) => products.Select(p => p.Name).ToArray();

    [Fact]
    public async Task Writes_and_reads_go_through_the_unit_of_work()
    {
        var before = DateTime.UtcNow;
        var fruit = new Category { Name = "fruit" };
        _products.Add(new Product { Name = "apple", Category = fruit });
        await _unitOfWork.SaveChangesAsync(None);
        await AddAsync("banana", "cherry", "date");
        // Without clearing, the next Get could return objects that are already tracked instead of
        // rows read from the database.
        _context.ChangeTracker.Clear();

        // Track keeps apple attached, so changing its Name and saving issues an update; the
        // include loads Category.
        var apple = await _products.Get(p => p.Name == "apple", None, TrackingMode.Track, p => p.Category!);
        Assert.Equal("fruit", apple.Category!.Name);
        // CreateDate is stamped in UTC at save time, and ModifiedDate stays null until an update.
        Assert.InRange(apple.CreateDate, before, DateTime.UtcNow);
        Assert.Null(apple.ModifiedDate);
        apple.Name = "green apple";
        await _unitOfWork.SaveChangesAsync(None);
        Assert.NotNull((await _products.Get(p => p.Id == apple.Id, None)).ModifiedDate);

        // GetAll lists the newest rows first: ids 4, 3, 2, 1.
        Assert.Equal(["date", "cherry", "banana", "green apple"], Names(await _products.GetAll(None)));
        // The skip/take overload keeps ascending order: of ids 2, 3 and 4 it returns the first
        // two.
        Assert.Equal(["banana", "cherry"], Names(await _products.GetWithPagination(p => p.Id > 1, 0, 2, None)));
        Assert.Equal(4, (await _products.GetWithPagination(p => true, 0L, 0L, None)).Count);
        // Page 2 of size 1 over ids 2, 3 and 4 skips one row and returns cherry.
        Assert.Equal(["cherry"], Names(await _products.GetWithPagination(p => p.Id > 1, 2L, 1L, None)));
        Assert.Equal(3, await _products.Count(p => p.Id > 1, None));
        Assert.Equal("date", (await _products.GetLastItem(None)).Name);

        await _products.Delete(p => p.Name == "banana", None);
        Assert.Equal(3L, await _products.Delete(3L, None));
        _products.Delete(apple);
        // After this save only date remains: banana went by predicate, id 3 was cherry, and apple
        // was the tracked object loaded earlier.
        await _unitOfWork.SaveChangesAsync(None);
        Assert.Equal(["date"], Names(await _products.GetAll(None)));
    }

    [Fact]
    public async Task Listing_filters_pages_and_orders()
    {
        var added = await AddAsync("apple", "banana", "cherry", "apricot");
        // Back-dating the tracked rows and saving again gives apple now, banana one second ago,
        // cherry one day ago and apricot two days ago; the filters and ordering below rely on
        // these dates.
        added[1].CreateDate = DateTime.UtcNow.AddSeconds(-1);
        added[2].CreateDate = DateTime.UtcNow.AddDays(-1);
        added[3].CreateDate = DateTime.UtcNow.AddDays(-2);
        await _unitOfWork.SaveChangesAsync(None);
        string Day(int days) => DateTime.UtcNow.Date.AddDays(days).ToString("yyyy-MM-dd");

        async Task<string[]> List(Dictionary<string, string> filters) =>
            Names((await _products.GetListingWithPagination(QueryBuilderUtils.BuildQuery(filters), p => true, [], null, null, None)).Item1);

        // Matches names containing "ap" created between two days ago and the end of today; with no
        // sort given, rows come back by CreateDate ascending, so apricot precedes apple.
        Assert.Equal(["apricot", "apple"], await List(new() { ["contains_Name"] = "ap", ["start_CreateDate"] = Day(-2), ["end_CreateDate"] = Day(0) }));
        Assert.Equal(["cherry"], await List(new() { ["or_Name"] = "cherry,apple", ["end_CreateDate"] = Day(-1) }));
        Assert.Equal(["banana", "apple"], await List(new() { ["start_CreateDate"] = Day(0) }));
        Assert.Equal(["cherry", "apple"], await List(new() { ["list_Id"] = $"{added[0].Id},{added[2].Id}" }));
        // A double quote in the value is matched as text, and the query still runs, returning
        // nothing.
        Assert.Empty(await List(new() { ["contains_Name"] = "\"" }));

        // Sorted by Name, the three non-banana rows are apple, apricot and cherry, so page 2 of
        // size 2 holds only cherry while the count stays 3.
        var (page, count) = await _products.GetListingWithPagination("", p => p.Name != "banana", [], 2, 2, None, sortBy: p => p.Name);
        Assert.Equal(["cherry"], Names(page));
        Assert.Equal(3, count);
        var newestFirst = await _products.GetListingWithPagination("", p => true, [], null, null, None, sortDescending: true);
        Assert.Equal(["apple", "banana", "cherry", "apricot"], Names(newestFirst.Item1));
    }

    [Fact]
    public async Task A_rollback_undoes_saved_rows_and_a_commit_keeps_them()
    {
        await _unitOfWork.BeginTransactionAsync();
        await AddAsync("apple");
        // Rolling back removes the row saved inside the transaction and leaves nothing tracked.
        await _unitOfWork.RollbackTransactionAsync();
        Assert.Empty(_context.ChangeTracker.Entries());
        Assert.Equal(0, await _products.Count(p => true, None));

        await _unitOfWork.BeginTransactionAsync();
        await AddAsync("banana");
        await _unitOfWork.CommitTransactionAsync();
        _context.ChangeTracker.Clear();
        Assert.Equal(["banana"], Names(await _products.GetAll(None)));
    }

    [Fact]
    public async Task Lookups_are_seeded_from_the_enum()
    {
        var levels = new LevelRepository(_context);

        Assert.Equal(3, await _context.Set<LevelEntity>().CountAsync());
        var high = await levels.Get(Level.High, None);
        Assert.Equal((Level.High, "High", "زیاد", true), (high!.Id, high.Name, high.FarsiName, high.IsActive));
        // Medium has no Description, so its FarsiName falls back to the member name.
        Assert.Equal("Medium", (await levels.Get(Level.Medium, None))!.FarsiName);
        Assert.Null(await levels.Get((Level)9, None));
    }

    [Fact]
    public async Task Stored_procedures_run_through_the_sql_server_stand_in()
    {
        var standIn = new SqlServerStoredProcedureStandIn();
        var rows = new DataTable();
        rows.Columns.Add("Id", typeof(long));
        rows.Columns.Add("CreateDate", typeof(DateTime));
        rows.Columns.Add("ModifiedDate", typeof(DateTime));
        rows.Columns.Add("Name", typeof(string));
        rows.Columns.Add("CategoryId", typeof(long));
        foreach (var (id, name) in new[] { (1L, "apple"), (2L, "banana"), (3L, "cherry"), (4L, "date") })
            rows.Rows.Add(id, DateTime.Today, DBNull.Value, name, DBNull.Value);
        standIn.Procedures["list]products"] = rows;
        var options = new DbContextOptionsBuilder<ShopContext>()
            .UseSqlServer("Server=sql-stand-in;Database=shop").AddInterceptors(standIn).Options;
        var where = QueryBuilderUtils.BuildWhereClause(new() { ["contains_Name"] = "an" });
        // Where is padded with spaces and Order is empty; the interceptor records @Where trimmed
        // and @Order as a database null.
        var dto = new BaseSPRequestDto { Skip = 1, Take = 2, Where = $"  {where} ", Order = QueryBuilderUtils.BuildOrderByClause(new()) };

        var products = await new ShopUnitOfWork(new ShopContext(options)).CallSPAsync<Product>(dto, "list]products", None);

        // Skip 1 and Take 2 give the second and third of the four rows.
        Assert.Equal([(2L, "banana"), (3L, "cherry")], products.Select(p => (p.Id, p.Name)));
        Assert.Equal(where, standIn.Parameters["@Where"]);
        Assert.Equal(DBNull.Value, standIn.Parameters["@Order"]);
    }
}
