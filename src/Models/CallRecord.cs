namespace HelixPhone.Models;

/// <summary>
/// One row of call history. Direction is "inbound" or "outbound"; Disposition is "answered",
/// "failed" or "rejected", as SipService writes them.
/// </summary>
public class CallRecord
{
    public int Id { get; set; }
    public string Direction { get; set; } = string.Empty;
    public string RemoteNumber { get; set; } = string.Empty;
    public string RemoteName { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public int DurationSeconds { get; set; }
    public string Disposition { get; set; } = string.Empty;
    public string CallId { get; set; } = string.Empty;
}
