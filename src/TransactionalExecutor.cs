/*
 * Adapts ExecuteInTransationAsync to ITransactionalExecutor for the injected TDbContext. Work in
 * func that uses that same context instance runs inside the transaction and is committed only on
 * Ok.
 */
using Microsoft.FSharp.Core;

using Microsoft.EntityFrameworkCore;

namespace FenbeRen.Zero.DAL;

internal class TransactionalExecutor<TDbContext> : ITransactionalExecutor where TDbContext : DbContext
{
    private readonly TDbContext _dbContext;

    public TransactionalExecutor(TDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<FSharpResult<TOk, TErr>> ExecuteAsync<TOk, TErr>(Func<Task<FSharpResult<TOk, TErr>>> func)
    {
        return _dbContext.ExecuteInTransationAsync(func);
    }
}
