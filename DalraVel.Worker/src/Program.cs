/*
 * Runs WorkerCommands with the command-line arguments and returns exit code 0, or 1 if any
 * exception escapes.
 */
using System;
using DalraVel.Viewer;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            WorkerCommands.Run(args);
            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception message reaches standard error, not its stack trace.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
