/*
 * The cloud copy of a journal session as TranscriptCloud uploads and reads it, and one item of the
 * account's transcript list. Both travel as web-cased JSON.
 */
namespace TaldeRen.App;

/// <summary>One uploaded session: its journal id, the sending device, its first entry's time and its entries.</summary>
public sealed record CloudTranscript(string Id, string Device, DateTimeOffset Started, IReadOnlyList<TranscriptEntry> Entries);

/// <summary>One stored copy in the account's list: the document without its entries, and their count.</summary>
public sealed record CloudTranscriptSummary(string Id, string Device, DateTimeOffset Started, int EntryCount)
{
    public override string ToString() => $"{Started.ToLocalTime():yyyy-MM-dd HH:mm:ss} · {Device} · {EntryCount} 条";
}
