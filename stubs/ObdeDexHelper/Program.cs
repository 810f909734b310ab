// Stand-in for ObdeDexHelper.exe, the tray helper of the ObdeDex license server, which is not part of
// these sources. It shows no tray icon: it only stays running until it is ended, so that
// HelperApplication can start and end it.
using System;
using System.Threading;

namespace ObdeDexHelper
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("ObdeDexHelper stand-in: running until it is ended.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
