using GarveRia.Data.Context;
using Microsoft.EntityFrameworkCore;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarveRia.Tests;

/// <summary>
/// A fresh SQLite file in its own temp folder, which is also GARVERIA_LOCALAPPDATA, prepared by
/// DatabaseInitializer as App does at start.
/// </summary>
public sealed class TestDb : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("garveria-").FullName;
    public string DbPath => Path.Combine(Root, "garveria.db");
    public string ConnectionString => $"Data Source={DbPath}";

    private TestDb()
    {
        Environment.SetEnvironmentVariable("GARVERIA_LOCALAPPDATA", Root);
    }

    public static async Task<TestDb> CreateAsync()
    {
        var db = new TestDb();
        await using var context = db.NewContext();
        await new DatabaseInitializer(context).InitializeAsync();
        return db;
    }

    public AppDbContext NewContext() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(ConnectionString).Options);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
