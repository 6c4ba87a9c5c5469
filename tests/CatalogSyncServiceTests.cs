/*
 * Integration tests for CatalogSyncService.RunAsync. The API is served by the ssactivewear.py
 * script that StandIn starts on a free port. Writes go to the SQL Server process shared through
 * the "StandIns" collection. Each test gets a fresh database name, runs the sync through Sync, and
 * then checks the tables with DBConnection queries. The captured log and percent lists are checked
 * as well.
 */
using CybeRix;
using CybeRix.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebScreenPrint.DataConnection;
using Xunit;

namespace Tests
{
    [Collection("StandIns")]
    public sealed class CatalogSyncServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test reads and writes its own
        /// database.
        /// </summary>
        private readonly string _database = "sync" + Guid.NewGuid().ToString("N");
        private readonly List<string> _log = new List<string>();
        private readonly List<int> _percents = new List<int>();

        private Task Sync(int port, bool includeSkus, string apiKey = "demo-key")
        {
            // ConnectString(_database) keeps the shipped file's server and login but swaps the
            // catalog for _database, as DBConnectionTests checks. The default key is the one the
            // script accepts, and the wrong-key test expects 401 for any other.
            var options = new CatalogSyncService.SyncOptions
            {
                ConnectionString = new DBConnection().ConnectString(_database),
                CustomerNumber = "12345",
                ApiKey = apiKey,
                ApiHost = "http://127.0.0.1:" + port,
                IncludeSkus = includeSkus,
                ThrottleMs = 0
            };
            // Both collectors append synchronously, so _log and _percents hold every report in
            // order once the task completes.
            return new CatalogSyncService().RunAsync(options, new DirectProgress<string>(_log.Add), new DirectProgress<int>(_percents.Add), CancellationToken.None);
        }

        private int Count(string table)
        {
            // The table name is concatenated into the SQL and is only ever one of the literal
            // names used in these tests.
            return new DBConnection(_database).SDA("SELECT * FROM " + table).Rows.Count;
        }

        [Fact]
        public async Task SyncWithSkusFillsCategoriesStylesAndSkusAndRepeatsAsUpdates()
        {
            var port = StandIn.FreePort();
            using (new StandIn("ssactivewear.py", port))
            {
                // The sync runs twice against the same database. The counts below match a single
                // run, which shows the second pass updates existing rows instead of adding
                // duplicates.
                await Sync(port, true);
                await Sync(port, true);
            }

            var db = new DBConnection(_database);
            // Rows[0][0] is a boxed value compared with a boxed int, so ParentCategoryID must come
            // back as an int column for the check to pass.
            Assert.Equal(1, db.SDA("SELECT ParentCategoryID FROM SS_Categories WHERE CategoryID = 11").Rows[0][0]);
            Assert.Equal(3, Count("SS_Categories"));
            Assert.Equal(4, Count("SS_Styles"));
            Assert.Equal(5, Count("SS_Skus"));
            var sku = db.SDA("SELECT ColorName, PiecePrice, SalePrice, CustomerPrice FROM SS_Skus WHERE Sku = 'B00840512'").Rows[0];
            // Decimal equality ignores scale, so 6.10m matches a stored 6.1. Each element is
            // compared with Equals, so the column types must be string and decimal.
            Assert.Equal(new object[] { "Navy", 6.48m, 5.99m, 6.10m }, sku.ItemArray);
            Assert.Equal(100, _percents.Last());
            // _log holds both runs, and Last is the final line of the second run.
            Assert.Equal("Done. SKUs synced.", _log.Last());
        }

        [Fact]
        public async Task SyncWithoutSkusWritesCategoriesAndStylesOnly()
        {
            var port = StandIn.FreePort();
            using (new StandIn("ssactivewear.py", port))
            {
                await Sync(port, false);
            }

            Assert.Equal(3, Count("SS_Categories"));
            Assert.Equal(4, Count("SS_Styles"));
            // SELECT * would throw SqlException on a missing table, so a count of 0 means SS_Skus
            // exists but stays empty when SKUs are not requested.
            Assert.Equal(0, Count("SS_Skus"));
            Assert.Equal("Done (SKUs not requested).", _log.Last());
        }

        [Fact]
        public async Task WrongOrMissingApiKeyFailsTheRun()
        {
            var port = StandIn.FreePort();
            using (new StandIn("ssactivewear.py", port))
            {
                // The script's HTTP 401 reaches the caller as SsApiException with that status, and
                // the run fails instead of logging the error and continuing.
                var refused = await Assert.ThrowsAsync<SsActivewearClient.SsApiException>(() => Sync(port, true, "wrong-key"));
                Assert.Equal(401, refused.StatusCode);
                // An empty key is rejected with ArgumentException rather than an HTTP status.
                await Assert.ThrowsAsync<ArgumentException>(() => Sync(port, true, ""));
            }
        }

        [Fact]
        public async Task RateLimitedProductsAreRetriedAndMissingOnesLoggedAndSkipped()
        {
            var ids = new[] { 1, 2, 3, 4, 9 };
            var catalog = Path.GetTempFileName();
            // The file lists styles 1, 2, 3, 4 and 9 but products only for the first four. For
            // example, id 1 yields the style {"styleID": 1, ..., "styleName": "1"} and the product
            // "A1". Style 9 therefore gets a 404.
            File.WriteAllText(catalog, "{\"categories\": [], \"styles\": ["
                + string.Join(",", ids.Select(i => $"{{\"styleID\": {i}, \"brandName\": \"Acme\", \"styleName\": \"{i}\"}}"))
                + "], \"products\": ["
                + string.Join(",", ids.Take(4).Select(i => $"{{\"sku\": \"A{i}\", \"styleID\": {i}, \"brandName\": \"Acme\", \"styleName\": \"{i}\"}}"))
                + "]}");
            var port = StandIn.FreePort();
            // Started with --rate 2, the script returns 429 responses. The test expects a 429 log
            // line yet all four SKUs stored, so limited requests must succeed on a later attempt.
            using (new StandIn("ssactivewear.py", port, $"--catalog \"{catalog}\" --rate 2"))
            {
                await Sync(port, true);
            }

            Assert.Contains(_log, line => line.StartsWith("Rate limited / unavailable (HTTP 429)."));
            Assert.Equal(4, Count("SS_Skus"));
            // Single throws unless exactly one error row exists, so only the style-9 lookup may be
            // recorded as failing.
            var error = new DBConnection(_database).SDA("SELECT Operation, StyleName, StatusCode FROM SS_SyncErrors").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal(new object[] { "GetProducts", "9", 404 }, error.ItemArray);
            Assert.Equal("Done. SKUs synced.", _log.Last());
        }
    }
}
