using System;
using Xunit.Runner.InProc.SystemConsole;

namespace Tests
{
    // The runner's own start, but it ends the process at once: when Main returns,
    // Mono aborts threads on the way out and can crash on the runner's watchdog thread.
    static class TestMain
    {
        public static void Main(String[] args)
        {
            Environment.Exit(ConsoleRunner.Run(args).GetAwaiter().GetResult());
        }
    }
}
