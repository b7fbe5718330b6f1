using Microsoft.EntityFrameworkCore;
using HelixPhone.Models;

namespace HelixPhone.Data;

/// <summary>
/// Call history in a SQLite file beside the settings and logs. Each user of the history opens its
/// own short-lived context.
/// </summary>
public class AppDbContext : DbContext
{
    private static readonly string DataDir = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "HelixPhone");
    private static readonly string DbPath = System.IO.Path.Combine(DataDir, "history.db");

    public DbSet<CallRecord> CallRecords => Set<CallRecord>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite($"Data Source={DbPath}");
    }

    /// <summary>
    /// Called once at startup, before any history is read or written.
    /// </summary>
    public static void EnsureCreated()
    {
        System.IO.Directory.CreateDirectory(DataDir);
        using var db = new AppDbContext();
        db.Database.EnsureCreated();
    }
}
