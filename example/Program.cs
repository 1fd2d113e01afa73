/*
 * Connects the data layer to a SQLite file named by the first command-line argument and runs the
 * host pre-run steps in their own scope. It then uses one Book repository in a second scope and
 * prints each result: it adds rows with and without an immediate save, looks one up by its
 * generated key, takes the top rows, pages by offset and by key set, removes a row, and runs two
 * transactional blocks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.FSharp.Core;

using FenbeRen.Zero.Core;
using FenbeRen.Zero.DAL;

var services = new ServiceCollection();
services.AddLogging(b => b.AddConsole().AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning)).AddLocalization();
// args[0] is the database file path, so starting without an argument throws before anything is
// registered.
services.AddZeroDal(o => o.UseSqlite($"Data Source={args[0]}"));
// Adds BookConfig to the shared context's model at priority 1. Configurers apply in ascending
// priority, so one with a higher number can override it.
services.AddDbContextOnModelCreating<Book, BookConfig>(1);
services.AddScoped<IRepository<int, Book>, BookRepo>();
await using var provider = services.BuildServiceProvider();

// The host's part: every pre-run step in one scope, in Priority order.
using (var scope = provider.CreateScope())
{
    // One of these steps creates the database, so all of them must finish before the repository
    // below touches a table.
    foreach (var step in scope.ServiceProvider.GetServices<IHostPreRun>().OrderBy(s => s.Priority))
    {
        await step.DoAsync(scope.ServiceProvider);
    }
}

using (var scope = provider.CreateScope())
{
    var repo = scope.ServiceProvider.GetRequiredService<IRepository<int, Book>>();
    await repo.AddRangeAsync(new[] { "Dune", "Walden", "Emma", "Ulysses" }.Select(t => new Book { Title = t }), true);
    var later = new Book { Title = "Beloved" };
    // With save false the book is only tracked. The SaveChangesAsync below writes it and assigns
    // later.Id, which FindAsync then uses.
    await repo.AddAsync(later, false);
    await repo.SaveChangesAsync();
    var found = await repo.FindAsync(later.Id);
    Console.WriteLine($"Found {found.Id}: {found.Title}");
    var top = await repo.TopAsync(3, q => q.OrderBy(b => b.Title));
    Console.WriteLine($"Top 3 by title: {string.Join(", ", top.Select(b => b.Title))}");
    // Page indexes start at 1, so page 2 of size 2 skips two rows and takes the next two.
    // TotalCount counts every row, not just the page.
    var page = await repo.PaginateAsync(2, 2, q => q.OrderBy(b => b.Id));
    Console.WriteLine($"Page {page.PageIndex} of size 2 by id: {string.Join(", ", page.Items.Select(b => $"{b.Id} {b.Title}"))}; total {page.TotalCount}");
    // The first key-set page has no seek. The next page seeks past the last Id seen, which only
    // works because both calls order by that same key.
    var first = await repo.PaginateByKeySetAsync(3, q => q.OrderBy(b => b.Id));
    var last = first.Items.Last().Id;
    var next = await repo.PaginateByKeySetAsync(3, q => q.OrderBy(b => b.Id), b => b.Id > last);
    Console.WriteLine($"Key-set page after id {last}: {string.Join(", ", next.Items.Select(b => $"{b.Id} {b.Title}"))}; hasNext {next.HasNext}");
    await repo.RemoveAsync(found, true);
    Console.WriteLine($"Removed {found.Title}; rows {(await repo.ListAllAsync()).Count}");

    var executor = scope.ServiceProvider.GetRequiredService<ITransactionalExecutor>();
    // Both blocks save inside the transaction. The first returns Ok and commits. The second
    // returns Error, so its row is rolled back and the second count equals the first.
    await executor.ExecuteAsync(async () =>
    {
        await repo.AddAsync(new Book { Title = "Kept" }, true);
        return FSharpResult<int, string>.NewOk(1);
    });
    Console.WriteLine($"After Ok: rows {(await repo.ListAllAsync()).Count}");
    await executor.ExecuteAsync(async () =>
    {
        await repo.AddAsync(new Book { Title = "Dropped" }, true);
        return FSharpResult<int, string>.NewError("rolled back");
    });
    Console.WriteLine($"After Error: rows {(await repo.ListAllAsync()).Count}");
}

public class Book
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
}

public class BookConfig : IEntityTypeConfiguration<Book>
{
    public void Configure(EntityTypeBuilder<Book> builder)
    {
        builder.ToTable("Books").HasKey(b => b.Id);
    }
}

public class BookRepo : EFCoreRepoBase<AsZeroDbContext, int, Book>
{
    public BookRepo(AsZeroDbContext dbContext) : base(dbContext)
    {
    }
}
