/*
 * Entry point: runs the tool with the config file named by the first argument, or UnrealRSC.ini
 * when none is given, and prints any uncaught exception's message and stack trace before waiting
 * for Enter.
 */
using System;
using UnrealRSC;


namespace UnrealRSC
{
    class Program
    {
        static void Main(string[] args)
        {
            UnrealRSC unrl = new UnrealRSC();
            try
            {
                // GetUpperBound(0) is -1 for an empty array, so this is true when at least one
                // argument was passed.
                if (args.GetUpperBound(0) > -1)
                {
                    unrl.start(args[0]);
                }
                else
                {
                    unrl.start("UnrealRSC.ini");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("An unhandled error has occurred.  Please report this error to us at www.samplelabs.example");
                Console.WriteLine(e.Message+"\n"+e.StackTrace);
                Console.WriteLine("Press enter to quit");
                Console.ReadLine();
            }
        }
    }
}
