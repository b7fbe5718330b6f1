/*
 * Reads, appends and clears call records in the database through AppDbContext. Each operation
 * opens its own context and disposes it when the method ends. Errors are only logged: a failed
 * read yields an empty list, and a failed write or clear returns normally.
 */
using Microsoft.EntityFrameworkCore;
using HelixPhone.Data;
using HelixPhone.Models;

namespace HelixPhone.Services;

public class CallHistoryService
{
    private readonly LogService _log;

    public CallHistoryService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Newest first by StartTime, capped at limit rows; with the default of 200, the 201st-newest
    /// call and anything older are left out.
    /// </summary>
    public async Task<List<CallRecord>> GetCallsAsync(int limit = 200)
    {
        try
        {
            await using var db = new AppDbContext();
            return await db.CallRecords
                .OrderByDescending(c => c.StartTime)
                .Take(limit)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _log.Error($"Error loading call history: {ex.Message}");
            return new List<CallRecord>();
        }
    }

    /// <summary>
    /// Callers cannot tell a failed save from a successful one, because the exception is swallowed
    /// after logging.
    /// </summary>
    public async Task AddCallAsync(CallRecord record)
    {
        try
        {
            await using var db = new AppDbContext();
            db.CallRecords.Add(record);
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _log.Error($"Error saving call record: {ex.Message}");
        }
    }

    public async Task ClearHistoryAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            // Enumerating the DbSet queries all rows into the context and marks them deleted, and
            // SaveChangesAsync then issues the deletes.
            db.CallRecords.RemoveRange(db.CallRecords);
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _log.Error($"Error clearing call history: {ex.Message}");
        }
    }
}
