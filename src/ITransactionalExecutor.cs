using Microsoft.FSharp.Core;

namespace FenbeRen.Zero.DAL;

/// <summary>
/// Runs a block in a database transaction that commits only on an Ok result.
/// </summary>
public interface ITransactionalExecutor
{
    Task<FSharpResult<TOk, TErr>> ExecuteAsync<TOk, TErr>(Func<Task<FSharpResult<TOk, TErr>>> func);
}
