/*
 * Reads a search request from the one JSON file named on the command line and runs it through
 * FileSearchOrchestrator, with Console.WriteLine as the progress reporter. It writes the results
 * as indented JSON to the request's OutputPath. It returns 2 for a wrong argument count, 1 when
 * the request cannot be read or parsed, and 0 after writing.
 */
using CPMissingMediaManager.Models;
using CPMissingMediaManager.Services;
using System.Text.Json;

namespace CPMissingMediaManager
{
    /// <summary>
    /// CPMissingMediaManager &lt;request.json&gt;: runs one search and writes its results to the
    /// request's output_path; progress goes to stdout.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: CPMissingMediaManager <request.json>");
                return 2;
            }

            SearchRequest request;
            try
            {
                request = JsonSerializer.Deserialize<SearchRequest>(File.ReadAllText(args[0]))
                    ?? throw new JsonException("the request is null");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Cannot read request '{args[0]}': {ex.Message}");
                return 1;
            }

            var results = new FileSearchOrchestrator(request, Console.WriteLine).Execute();
            File.WriteAllText(request.OutputPath, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
    }
}
