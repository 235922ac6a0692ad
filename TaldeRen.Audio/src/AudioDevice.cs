/*
 * Pairs an endpoint Id with its display name; a null Id means the system default.
 */
namespace TaldeRen.Audio;

public sealed record AudioDevice(string? Id, string Name)
{
    public override string ToString() => Name;
}
