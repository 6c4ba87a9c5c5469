/*
 * Turns command-line flags into CatalogSyncService.SyncOptions and runs the sync until it finishes
 * or Ctrl+C cancels it. Progress text and percentages go through DirectProgress, so they reach the
 * console synchronously and in the order reported. The exit code is 0 on completion, and 1 on
 * cancellation or any other exception, whose message is printed.
 */
using CybeRix.Classes;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CybeRix
{
    internal static class Program
    {
        /// <summary>
        /// CybeRix.exe --connection "&lt;SQL Server connection string&gt;" --customer &lt;number&gt;
        /// --key &lt;API key&gt; [--host &lt;API root&gt;] [--skus] [--throttle &lt;ms&gt;]
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            using (var cts = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Setting e.Cancel keeps the process alive, so the token cancels RunAsync
                    // instead. The run then unwinds to the "Sync cancelled." branch and the using
                    // block disposes the source.
                    e.Cancel = true;
                    cts.Cancel();
                };

                try
                {
                    var options = new CatalogSyncService.SyncOptions();
                    // Flags may come in any order, and a repeated flag keeps its last value.
                    // Unknown tokens are skipped silently. Each flag that takes a value advances i
                    // past it, while --skus does not.
                    for (var i = 0; i < args.Length; i++)
                    {
                        // A value flag in last position gets null. For example, a trailing
                        // "--throttle" makes int.Parse(null) throw, which prints its message and
                        // exits with 1.
                        var value = i + 1 < args.Length ? args[i + 1] : null;
                        switch (args[i])
                        {
                            case "--connection": options.ConnectionString = value; i++; break;
                            case "--customer": options.CustomerNumber = value; i++; break;
                            case "--key": options.ApiKey = value; i++; break;
                            case "--host": options.ApiHost = value; i++; break;
                            case "--throttle": options.ThrottleMs = int.Parse(value); i++; break;
                            case "--skus": options.IncludeSkus = true; break;
                        }
                    }

                    // DirectProgress is used instead of Progress<T>. In a console app with no
                    // synchronization context, Progress<T> would post each report to the thread
                    // pool, so lines could print out of order or after RunAsync returns.
                    await new CatalogSyncService().RunAsync(
                        options,
                        new DirectProgress<string>(Console.WriteLine),
                        new DirectProgress<int>(p => Console.WriteLine(p + "%")),
                        cts.Token);
                    return 0;
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine("Sync cancelled.");
                    return 1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 1;
                }
            }
        }
    }

    /// <summary>
    /// Calls its action on the reporting thread, so reports come out in order and none is lost.
    /// </summary>
    internal sealed class DirectProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public DirectProgress(Action<T> report)
        {
            _report = report;
        }

        /// <summary>
        /// The action runs inline on the caller's thread. Any exception it throws surfaces inside
        /// the reporting code, and a slow action slows the sync itself.
        /// </summary>
        public void Report(T value)
        {
            _report(value);
        }
    }
}
