/*
 * Test fixtures for the data layer: a Note entity mapped to its own table, with a repository over
 * the shared context, and a Tag entity used only to check which context a configurer reaches. They
 * also include a subclass of that context and a logger provider that records entries for
 * assertions.
 */
using System.Collections.Concurrent;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;

namespace FenbeRen.Zero.DAL.Tests;

public class Note
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
}

public class NoteConfig : IEntityTypeConfiguration<Note>
{
    public void Configure(EntityTypeBuilder<Note> builder) => builder.ToTable("Notes").HasKey(n => n.Id);
}

public class Tag
{
    public int Id { get; set; }
}

public class TagConfig : IEntityTypeConfiguration<Tag>
{
    public void Configure(EntityTypeBuilder<Tag> builder) => builder.HasKey(t => t.Id);
}

public class NoteRepo : EFCoreRepoBase<AsZeroDbContext, int, Note>
{
    public NoteRepo(AsZeroDbContext dbContext) : base(dbContext)
    {
    }
}

/// <summary>
/// A context derived from AsZeroDbContext, to check that configurers match the exact type.
/// </summary>
public class OtherContext : AsZeroDbContext
{
    /// <summary>
    /// Derives from AsZeroDbContext but is a distinct type, so a configurer registered for one must
    /// not reach the other.
    /// </summary>
    public OtherContext(IEnumerable<DbContextOnModelCreatingConfigurer> onModelCreatings, DbContextOptions<OtherContext> options) : base(onModelCreatings, options)
    {
    }
}

/// <summary>
/// Keeps "category: message" of every entry at Information or above.
/// </summary>
public sealed class LogList : ILoggerProvider
{
    /// <summary>
    /// A concurrent queue, because loggers may write from several threads. Tests read it only after
    /// the work ends.
    /// </summary>
    public ConcurrentQueue<string> Entries { get; } = new();

    public ILogger CreateLogger(string categoryName) => new Logger(categoryName, this);

    public void Dispose()
    {
    }

    private sealed class Logger(string category, LogList list) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace entries are dropped here and again in Log, so only Information and above
        /// are kept.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                list.Entries.Enqueue($"{category}: {formatter(state, exception)}");
            }
        }
    }
}
