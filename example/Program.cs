/*
 * Command-line entry point. It loads a model into a Host, picks a report template either from a
 * file path or by name among the engine's configurations, and optionally adds a time-series file
 * as a result. It then runs the report and exports it in the named format. It returns 2 after
 * printing usage when there are fewer than four arguments, and 0 on success.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Services.TimeSeries;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Example
{
    /// <summary>
    /// Runs a report template on a model file and exports the report.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: ReportExample <model file> <template name or file> <export format> <target file> [time series file]");
                return 2;
            }

            Host host = Host.Load(Path.GetFullPath(args[0]));
            ReportingEngine engine = new ReportingEngine { WorkItem = host.WorkItem };
            // An existing file path wins over a name. Single throws when no configuration, or more
            // than one, has that name.
            engine.Configuration = File.Exists(args[1])
                ? new Configuration(Path.GetFullPath(args[1]))
                : engine.Configurations.Single(c => c.Name == args[1]);
            if (args.Length > 4)
            {
                ResultEntity result = new TsFileProperties { FilePath = Path.GetFullPath(args[4]) }.AsResultEntity();
                engine.Results.Add(result);
                Console.WriteLine("Result: {0}", result.Name);
            }

            string report = engine.Run();
            Console.WriteLine("Report: {0}", report);
            string target = Path.GetFullPath(args[3]);
            // Enum.Parse here is case-sensitive, so a format name that is not an EnumExportTypes
            // member throws ArgumentException.
            ReportingEngine.Export(report, target, (EnumExportTypes)Enum.Parse(typeof(EnumExportTypes), args[2]));
            Console.WriteLine("Export: {0}", target);
            return 0;
        }
    }
}
