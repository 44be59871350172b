using System;
using System.Linq;
using System.Reflection;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.Logging;

namespace Examples
{
    /// <summary>
    /// One short example per tool library that nothing else starts:
    /// dotnet run --project examples -- NAME [ARGS]
    /// runs the static Run(string[]) of class Examples.NAMEExample.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var examples = typeof(Program).Assembly.GetTypes().Where(t => t.Name.EndsWith("Example")).ToList();
            var example = args.Length == 0 ? null : examples.FirstOrDefault(t => string.Equals(t.Name, args[0] + "Example", StringComparison.OrdinalIgnoreCase));
            if (example == null)
            {
                Console.Error.WriteLine("usage: examples NAME [ARGS]; NAME is one of: " +
                    string.Join(", ", examples.Select(t => t.Name.Substring(0, t.Name.Length - "Example".Length))));
                return 2;
            }
            Logger.ConfigureConsole(LogLevel.Debug);
            var result = example.GetMethod("Run", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { args.Skip(1).ToArray() });
            return result is int code ? code : 0;
        }
    }
}
