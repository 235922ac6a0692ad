/*
 * Lists processes in the current session, except this one, as id and name choices sorted by name,
 * then id.
 */
using System.Diagnostics;

namespace TaldeRen.Audio;

public sealed record ProcessChoice(int Id,string Name)
{
    public override string ToString()=> $"{Name} (PID {Id})";

    public static IReadOnlyList<ProcessChoice> Enumerate()
    {
        var choices=new List<ProcessChoice>();
        using var current=Process.GetCurrentProcess();
        foreach(var process in Process.GetProcesses())
        {
            // Each Process is disposed, and processes that exit or refuse access are skipped.
            using(process)try
            {
                if(process.Id!=Environment.ProcessId&&process.SessionId==current.SessionId)
                    choices.Add(new ProcessChoice(process.Id,process.ProcessName));
            }
            catch(Exception ex) when(ex is InvalidOperationException or System.ComponentModel.Win32Exception){}
        }
        return choices.OrderBy(p=>p.Name).ThenBy(p=>p.Id).ToArray();
    }
}
