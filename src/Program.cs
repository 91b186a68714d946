namespace LunoHelper;

/// The desktop app starts the helper with the job it wants as the first argument.
internal static class Program
{
    private static void Main(string[] args)
    {
        if (args is ["mic-activity"]) MicActivityMonitor.RunForever();
    }
}
