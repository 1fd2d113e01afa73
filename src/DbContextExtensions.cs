/*
 * Runs an async function returning an F# Result inside a transaction on the context. It commits on
 * Ok, rolls back on Error, and rolls back then rethrows if the function throws.
 */
using Microsoft.FSharp.Core;

using Microsoft.EntityFrameworkCore;

namespace FenbeRen.Zero.DAL;

public static class DbContextExtensions
{
    public static async Task<FSharpResult<TOk, TErr>> ExecuteInTransationAsync<TOk, TErr>(this DbContext dbContext, Func<Task<FSharpResult<TOk, TErr>>> func)
    {
        using var trans = await dbContext.Database.BeginTransactionAsync();
        try
        {
            var r = await func();
            // An Error result is rolled back but still returned to the caller unchanged rather
            // than thrown.
            if (r.IsError)
            {
                await trans.RollbackAsync();
                return r;
            }
            else
            {
                await trans.CommitAsync();
                return r;
            }
        }
        catch (Exception)
        {
            await trans.RollbackAsync();
            throw;
        }
    }
}
