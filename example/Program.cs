/*
 * Command-line entry point that chooses patch or restore from the first argument and the argument
 * count. It prints the outcome and returns 0 on success, or 1 for bad usage or for any thrown
 * exception, whose message goes to standard error.
 */
using System;
using System.IO;

namespace DaldaDor.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 5 && args[0] == "patch")
                {
                    // All four arguments are read and parsed before the call, so a missing file or
                    // a bad id or flag fails before anything is patched.
                    ForgePatcher.ApplyPatch(args[1], File.ReadAllBytes(args[2]), ulong.Parse(args[3]), bool.Parse(args[4]));
                    Console.WriteLine($"Patched file {args[3]} in {args[1]}.");
                    return 0;
                }
                if (args.Length == 2 && args[0] == "restore")
                {
                    var restored = ForgePatcher.RestoreForge(args[1]);
                    Console.WriteLine(restored ? $"Restored {args[1]}." : $"No restore point for {args[1]}.");
                    return 0;
                }
                Console.Error.WriteLine("Usage: patch <archive> <new-file> <fileId> <true|false> | restore <archive>");
                return 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
