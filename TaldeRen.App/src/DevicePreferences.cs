/*
 * Holds device and language choices in a JSON file under the runtime root. Load falls back to
 * defaults when the file is missing, 32 KB or larger, unreadable or malformed.
 */
using System.IO; using System.Text.Json; using TaldeRen.ASR;
namespace TaldeRen.App;
public sealed record DevicePreferences{public bool Automatic{get;set;}=true;public string? MicrophoneId{get;set;}public string? OutputId{get;set;}public bool SetupSeen{get;set;}public int ListenSource{get;set;}public string ListenFrom{get;set;}="auto";public string ListenTo{get;set;}="zh";public string SpeakFrom{get;set;}="zh";public string SpeakTo{get;set;}="en";static string FilePath=>Path.Combine(LocalRuntimeOptions.FindRoot(),".runtime","device-preferences.json");
    public static DevicePreferences Load(){try{return File.Exists(FilePath)&&new FileInfo(FilePath).Length<32768?JsonSerializer.Deserialize<DevicePreferences>(File.ReadAllText(FilePath))??new():new();}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException){return new();}}
    /// <summary>
    /// Writes a temporary file first and then replaces the target, so an interrupted write leaves
    /// the previous file in place.
    /// </summary>
    public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);File.WriteAllText(FilePath+".tmp",JsonSerializer.Serialize(this));File.Move(FilePath+".tmp",FilePath,true);}
}
