/*
 * Integration tests for the data layer against an in-memory SQLite database. Each test builds a
 * service provider the way a program does and runs the pre-run steps that create the schema. It
 * then works through repositories in separate scopes, so a read in a new scope sees only saved
 * rows. The tests cover registration, the order of model configurers and which context they reach,
 * save flags, listing, both kinds of paging, and transaction outcomes.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.FSharp.Core;
using Xunit;

using FenbeRen.Zero.Core;

namespace FenbeRen.Zero.DAL.Tests;

public sealed class ZeroDalTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test has its own connection and therefore its
    /// own in-memory database.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly LogList _log = new();

    public ZeroDalTests()
    {
        // An in-memory SQLite database exists only while a connection to it is open, so it is
        // opened here and kept open until Dispose.
        _connection.Open();
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Each test builds its own model: EF Core would otherwise share one built model per context type
    /// across the tests' service providers.
    /// </summary>
    private void UseTestDatabase(DbContextOptionsBuilder options) => options.UseSqlite(_connection).EnableServiceProviderCaching(false);

    /// <summary>
    /// Joins the library as a program does, then runs the pre-run steps as the README says.
    /// </summary>
    private async Task<ServiceProvider> StartAsync(Action<IServiceCollection>? register = null)
    {
        var services = new ServiceCollection();
        services.AddLogging(b => b.AddProvider(_log)).AddLocalization();
        register?.Invoke(services);
        services.AddZeroDal(UseTestDatabase);
        services.AddDbContextOnModelCreating<Note, NoteConfig>(1);
        services.AddScoped<IRepository<int, Note>, NoteRepo>();
        var provider = services.BuildServiceProvider();
        // The schema exists only after the pre-run steps, so every test starts from here.
        await RunPreRunsAsync(provider);
        return provider;
    }

    private static async Task RunPreRunsAsync(IServiceProvider provider)
    {
        using var scope = provider.CreateScope();
        foreach (var step in scope.ServiceProvider.GetServices<IHostPreRun>().OrderBy(s => s.Priority))
        {
            await step.DoAsync(scope.ServiceProvider);
        }
    }

    private static IRepository<int, Note> Repo(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<IRepository<int, Note>>();

    /// <summary>
    /// Titles in the database, read through a new scope and so a new context.
    /// </summary>
    private static async Task<string[]> TitlesAsync(IServiceProvider provider)
    {
        using var scope = provider.CreateScope();
        // A new scope gets a new context, so changes still pending in a test's own scope are not
        // visible here, only saved rows.
        return (await Repo(scope).ListAllAsync(q => q.OrderBy(n => n.Id))).Select(n => n.Title).ToArray();
    }

    private static async Task SeedAsync(IServiceProvider provider, params string[] titles)
    {
        using var scope = provider.CreateScope();
        // Saved at once. The paging tests rely on the Ids following the order of the titles given.
        await Repo(scope).AddRangeAsync(titles.Select(t => new Note { Title = t }), true);
    }

    [Fact]
    public void Registration_AddsContextPreRunAndExecutor()
    {
        var services = new ServiceCollection().AddLogging().AddLocalization();
#pragma warning disable CS0618
        services.AddFenbeRenZeroDal<AsZeroDbContext, AsZeroDbContextHostPreRun>(UseTestDatabase);
#pragma warning restore CS0618
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();

        // The same connection instance shows that UseTestDatabase was the options callback used
        // for the context.
        Assert.Same(_connection, scope.ServiceProvider.GetRequiredService<AsZeroDbContext>().Database.GetDbConnection());
        // Exactly one pre-run step is registered, and it is the context's.
        Assert.IsType<AsZeroDbContextHostPreRun>(Assert.Single(scope.ServiceProvider.GetServices<IHostPreRun>()));
        Assert.NotNull(scope.ServiceProvider.GetService<ITransactionalExecutor>());
    }

    [Fact]
    public void Registration_KeepsAContextRegisteredBefore()
    {
        var services = new ServiceCollection().AddLogging().AddLocalization();
        services.AddDbContext<AsZeroDbContext>(UseTestDatabase);
#pragma warning disable CS0612
        // This call names a different database file. The assertion below shows that the earlier
        // registration is kept, so that file is never used.
        services.AddFenbeRenZeroDal(o => o.UseSqlite("Data Source=unused.db"));
#pragma warning restore CS0612
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();

        Assert.Same(_connection, scope.ServiceProvider.GetRequiredService<AsZeroDbContext>().Database.GetDbConnection());
    }

    [Fact]
    public async Task ModelConfigurers_ApplyInAscendingPriorityAndOnlyForTheirExactContext()
    {
        // NoteConfig runs first at priority 1, then Early at 2, then Late at 3, so Late is the
        // table name left. The Tag configurer is bound to OtherContext alone.
        using var provider = await StartAsync(s => s
            .AddDbContextOnModelCreating(3, mb => mb.Entity<Note>().ToTable("Late"))
            .AddDbContextOnModelCreating(2, mb => mb.Entity<Note>().ToTable("Early"))
            .AddDbContextOnModelCreating<OtherContext, Tag, TagConfig>(() => new TagConfig(), 0)
            .AddDbContext<OtherContext>(UseTestDatabase));
        using var scope = provider.CreateScope();
        var model = scope.ServiceProvider.GetRequiredService<AsZeroDbContext>().Model;
        var otherModel = scope.ServiceProvider.GetRequiredService<OtherContext>().Model;

        Assert.Equal("Late", model.FindEntityType(typeof(Note))!.GetTableName());
        // OtherContext derives from AsZeroDbContext, yet each model holds only its own entities,
        // so matching is by exact context type.
        Assert.Null(model.FindEntityType(typeof(Tag)));
        Assert.NotNull(otherModel.FindEntityType(typeof(Tag)));
        Assert.Null(otherModel.FindEntityType(typeof(Note)));
    }

    [Fact]
    public async Task PreRun_CreatesTheDatabaseAndLogsOnce()
    {
        using var provider = await StartAsync();
        // StartAsync already ran the steps once. This second run must add no log entry from the
        // pre-run's category.
        await RunPreRunsAsync(provider);

        Assert.Single(_log.Entries, e => e.StartsWith(typeof(AsZeroDbContextHostPreRun).FullName + ":"));
        // An empty result, rather than an error, shows that the Notes table was created.
        Assert.Empty(await TitlesAsync(provider));
    }

    [Fact]
    public async Task Repository_WritesOnlyWhenSaved()
    {
        using var provider = await StartAsync();
        using var scope = provider.CreateScope();
        var repo = Repo(scope);
        var a = new Note { Title = "a" };
        var b = new Note { Title = "b" };
        var c = new Note { Title = "c" };

        await repo.AddRangeAsync(new[] { a, b }, true);
        await repo.AddAsync(c, false);
        // c is only tracked in this scope, so a fresh scope still sees two rows.
        Assert.Equal(new[] { "a", "b" }, await TitlesAsync(provider));
        await repo.SaveChangesAsync();
        Assert.Equal(new[] { "a", "b", "c" }, await TitlesAsync(provider));

        using (var other = provider.CreateScope())
        {
            // SaveChangesAsync assigned c.Id, and another context can find the row by it.
            Assert.Equal("c", (await Repo(other).FindAsync(c.Id)).Title);
        }

        await repo.RemoveAsync(c, false);
        Assert.Equal(3, (await TitlesAsync(provider)).Length);
        await repo.SaveChangesAsync();
        await repo.RemoveRangeAsync(new[] { a }, false);
        Assert.Equal(new[] { "a", "b" }, await TitlesAsync(provider));
        // Saving here also writes the still-pending removal of a, so both rows go and the table
        // ends empty.
        await repo.RemoveRangeAsync(new[] { b }, true);
        Assert.Empty(await TitlesAsync(provider));
    }

    [Fact]
    public async Task Listing_TakesTheLimitAfterMapQuery()
    {
        using var provider = await StartAsync();
        await SeedAsync(provider, "c", "a", "d", "b");
        using var scope = provider.CreateScope();
        var repo = Repo(scope);

        // The filter and the order run before the limit. Without a, ordering by title gives b, c,
        // d, and the limit of 2 keeps b and c rather than the first two rows inserted.
        var top = await repo.TopAsync(2, q => q.Where(n => n.Title != "a").OrderBy(n => n.Title));
        Assert.Equal(new[] { "b", "c" }, top.Select(n => n.Title));
    }

    [Fact]
    public async Task OffsetPaging_IsOneBasedAndCountsTheUnpagedRows()
    {
        using var provider = await StartAsync();
        await SeedAsync(provider, "1", "2", "3", "4", "5");
        using var scope = provider.CreateScope();
        var repo = Repo(scope);
        Func<IQueryable<Note>, IQueryable<Note>> byId = q => q.OrderBy(n => n.Id);

        // Page 2 of size 2 skips two rows and takes two, which are Ids 3 and 4. TotalCount counts
        // all five rows, not the page.
        var page = await repo.PaginateAsync(2, 2, byId);
        Assert.Equal(new[] { "3", "4" }, page.Items.Select(n => n.Title));
        Assert.Equal(5, page.TotalCount);

        // Page 3 skips four rows, leaving only 5. The supplied count function replaces the row
        // count, so TotalCount is 42.
        var ownCount = await repo.PaginateAsync(3, 2, byId, q => Task.FromResult(42));
        Assert.Equal(new[] { "5" }, ownCount.Items.Select(n => n.Title));
        Assert.Equal(42, ownCount.TotalCount);

        // When called with a known total, the extension reports 99 as given instead of counting.
        var known = await byId(scope.ServiceProvider.GetRequiredService<AsZeroDbContext>().Set<Note>()).RetrievePagedListAsync(1, 2, 99);
        Assert.Equal(new[] { "1", "2" }, known.Items.Select(n => n.Title));
        Assert.Equal(99, known.TotalCount);
    }

    [Fact]
    public async Task KeySetPaging_SeeksAfterTheLastKeyAndTellsWhetherMoreRowsFollow()
    {
        using var provider = await StartAsync();
        await SeedAsync(provider, "1", "2", "3", "4", "5");
        using var scope = provider.CreateScope();
        var repo = Repo(scope);

        var first = await repo.PaginateByKeySetAsync(2, q => q.OrderBy(n => n.Id));
        Assert.Equal(new[] { "1", "2" }, first.Items.Select(n => n.Title));
        Assert.True(first.HasNext);

        var last = first.Items[^1].Id;
        // The seek keeps Ids above 2, which leaves exactly three rows for a page of 3. HasNext is
        // false even though the page is full, so it reports whether any row follows, not whether
        // the page filled.
        var next = await repo.PaginateByKeySetAsync(3, q => q.OrderBy(n => n.Id), n => n.Id > last);
        Assert.Equal(new[] { "3", "4", "5" }, next.Items.Select(n => n.Title));
        Assert.False(next.HasNext);
    }

    [Fact]
    public async Task Transactions_CommitOnOk_RollBackOnErrorAndOnException()
    {
        using var provider = await StartAsync();

        // Each block runs in its own scope, as a request would, with the executor and the
        // repository sharing that scope's context. A null result makes the block throw.
        async Task<FSharpResult<int, string>> AddInTransactionAsync(string title, FSharpResult<int, string>? result)
        {
            using var scope = provider.CreateScope();
            var repo = Repo(scope);
            return await scope.ServiceProvider.GetRequiredService<ITransactionalExecutor>().ExecuteAsync(async () =>
            {
                // save is true, so the row is written inside the open transaction, and only the
                // block's outcome decides whether it stays.
                await repo.AddAsync(new Note { Title = title }, true);
                return result ?? throw new InvalidOperationException();
            });
        }

        Assert.True((await AddInTransactionAsync("ok", FSharpResult<int, string>.NewOk(1))).IsOk);
        // An Error result comes back to the caller unchanged, and its row is rolled back.
        Assert.Equal("refused", (await AddInTransactionAsync("error", FSharpResult<int, string>.NewError("refused"))).ErrorValue);
        // A throwing block rolls back too, and the exception reaches the caller.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AddInTransactionAsync("thrown", null));
        Assert.Equal(new[] { "ok" }, await TitlesAsync(provider));
    }
}
