/*
 * Runs as a host pre-run hook with a fixed Priority of 1. It resolves AsZeroDbContext from the
 * given provider and has EF Core create the database and its schema if they are missing. A
 * localized message is logged only when creation actually happened.
 */
using System;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using FenbeRen.Zero.Core;
using FenbeRen.Zero.Shared;

namespace FenbeRen.Zero.DAL;

/// <summary>
/// 为 应用程序上下文 确保数据库已创建
/// </summary>
public class AsZeroDbContextHostPreRun : IHostPreRun
{
    private readonly ILogger<AsZeroDbContextHostPreRun> _logger;
    private readonly IStringLocalizer<AsZeroDbContextHostPreRun> _localizer;

    public AsZeroDbContextHostPreRun(IStringLocalizer<AsZeroDbContextHostPreRun> localizer,
        ILogger<AsZeroDbContextHostPreRun> logger)
    {
        _logger = logger;
        _localizer = localizer;
    }

    public int Priority => 1;

    public async Task DoAsync(IServiceProvider sp)
    {
        _logger.LogTrace("AsZeroDbContextHostPreRun starts ...");
        var dbContext = sp.GetRequiredService<AsZeroDbContext>();
        // EnsureCreatedAsync returns false when the database already exists, so only the trace
        // entry is written in that case. It builds the schema from the model, not from migrations.
        bool success = await dbContext.Database.EnsureCreatedAsync();
        if (success)
        {
            _logger.LogInformation(_localizer["生产数据库已经创建...."]);
        }
    }
}
