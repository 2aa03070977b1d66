// Stands in for the Excel VBA macro: creates LogBuilder and calls the logger as a macro does over COM.
using System;
using System.Reflection;
using log4netAPI;

namespace example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var manager = new LogBuilder().GetLogManager(args[0], args[1], args[2]);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Level|message or Level|message|source; a missing source takes the method's default,
                // as an omitted optional argument does in VBA.
                var parts = line.Split('|');
                try
                {
                    typeof(VbaLog).GetMethod(parts[0]).Invoke(manager.Log, new object[] { parts[1], parts.Length > 2 ? parts[2] : Type.Missing });
                }
                catch (TargetInvocationException ex) when (ex.InnerException is ArgumentException)
                {
                    Console.WriteLine("error: " + ex.InnerException.Message);
                }
            }

            Console.WriteLine(manager.LogReader.GetNumberOfLoggedEvents());
            var events = manager.LogReader.GetAndResetLoggedEventsInMemory();
            for (var i = 0; i < events.GetLength(0); i++)
            {
                Console.WriteLine(events[i, 0] + "\t" + events[i, 1]);
            }

            manager.KillLogger();
            Console.WriteLine(args[0] + args[1] + "_LOG.txt");
        }
    }
}
