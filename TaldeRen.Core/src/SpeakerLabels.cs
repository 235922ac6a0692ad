/*
 * Maps a speaker id to a bracketed prefix; null gives none.
 */
namespace TaldeRen.Core;

public static class SpeakerLabels
{
    public static string Prefix(string? speakerId) => speakerId switch
    {
        null => "",
        "unknown" => "[说话人未确定] ",
        _ => "[说话人 " + speakerId + "] ",
    };
}
