namespace VelmeTix.Core;

/// <summary>Put the machine back the way it started: remove the hosts block, the
/// scheduled tasks and what the premium features set up.</summary>
public static class Cleanup
{
    public static void Run()
    {
        AppPaths.Ensure();
        try { if (HostsBlock.IsOn()) HostsBlock.Set(false); } catch { }
        try { Task.Run(() => Scheduler.DeleteAll()).GetAwaiter().GetResult(); } catch { }
        try { Task.Run(() => Premium.RemoveAll()).GetAwaiter().GetResult(); } catch { }
    }
}
