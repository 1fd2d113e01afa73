/*
 * Pairs one model-building callback with the exact context type it applies to and a priority.
 * AsZeroDbContext runs the matching callbacks in ascending Priority.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

namespace FenbeRen.Zero.DAL;

public class DbContextOnModelCreatingConfigurer
{
    public DbContextOnModelCreatingConfigurer(int priority, Action<ModelBuilder> action, Type targetDbContext)
    {
        this.TargetDbContext = targetDbContext;
        this.Priority = priority;
        this.Action = action;
    }

    public Type TargetDbContext { get; }

    public int Priority { get; set; }
    public Action<ModelBuilder> Action { get; set; }
}
