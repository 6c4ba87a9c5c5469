/*
 * Copies a supplier catalog from a web API into SQL Server tables. RunAsync checks the options and
 * creates any missing tables. It then downloads and upserts categories and styles. When SKUs are
 * requested, it walks each distinct brand/style pair, fetches that pair's products through a retry
 * wrapper, upserts them and pauses between pairs. Every database write goes through
 * ExecuteNonQuery, which opens its own connection per statement, and every upsert runs an UPDATE
 * followed by an INSERT when no row matched. Product fetch failures are reported through the log
 * progress and recorded in an error table, and the run goes on to the next pair.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CybeRix.Classes
{
    /// <summary>
    /// Holds no fields, and every member except RunAsync is static, so one instance can be reused
    /// across runs; concurrent runs would still write to the same tables.
    /// </summary>
    internal sealed class CatalogSyncService
    {
        /// <summary>
        /// Caller-supplied settings. RunAsync rejects null or blank connection string, customer
        /// number and API key before doing any work, while ApiHost may stay blank.
        /// </summary>
        public sealed class SyncOptions
        {
            public string ConnectionString { get; set; }
            public string CustomerNumber { get; set; }
            public string ApiKey { get; set; }
            /// <summary>
            /// The API root; blank means the public S&S root.
            /// </summary>
            public string ApiHost { get; set; }

            /// <summary>
            /// When false, RunAsync stops after styles and reports 100 percent without fetching any
            /// products.
            /// </summary>
            public bool IncludeSkus { get; set; }
            /// <summary>
            /// Pause in milliseconds after each brand/style pair in the SKU phase; negative values
            /// are treated as 0, which removes the pause entirely.
            /// </summary>
            public int ThrottleMs { get; set; } = 120;
        }

        /// <summary>
        /// Table setup, downloads and upserts are blocking calls, so the run stays synchronous on
        /// the caller's thread until a delay actually waits: a retry pause or the per-pair
        /// throttle. With ThrottleMs at 0 and no retries, the whole run can complete that way.
        /// Cancellation is only checked between stages and once per pair, not inside those calls.
        /// </summary>
        public async Task RunAsync(
            SyncOptions options,
            IProgress<string> log,
            IProgress<int> percent,
            CancellationToken cancellationToken)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(options.ConnectionString)) throw new ArgumentException("ConnectionString is required.", nameof(options));
            if (string.IsNullOrWhiteSpace(options.CustomerNumber)) throw new ArgumentException("CustomerNumber is required.", nameof(options));
            if (string.IsNullOrWhiteSpace(options.ApiKey)) throw new ArgumentException("ApiKey is required.", nameof(options));

            var client = new SsActivewearClient(options.CustomerNumber, options.ApiKey, options.ApiHost);

            log?.Report("Ensuring tables exist…");
            // Tables must exist before any upsert and before LogSyncErrorSafe can record failures,
            // so this runs first.
            EnsureTables(options.ConnectionString);
            cancellationToken.ThrowIfCancellationRequested();

            log?.Report("Downloading categories…");
            // A null result becomes an empty list so Count and the upsert below are safe; an empty
            // list simply writes nothing.
            var categories = client.GetAllCategories() ?? new List<SsActivewearClient.Category>();
            log?.Report($"Categories received: {categories.Count}");
            cancellationToken.ThrowIfCancellationRequested();

            log?.Report("Upserting categories…");
            UpsertCategories(options.ConnectionString, categories);
            log?.Report("Categories synced.");
            cancellationToken.ThrowIfCancellationRequested();

            log?.Report("Downloading styles… (this can take a bit)");
            var styles = client.GetAllStyles() ?? new List<SsActivewearClient.Style>();
            log?.Report($"Styles received: {styles.Count}");
            cancellationToken.ThrowIfCancellationRequested();

            log?.Report("Upserting styles…");
            UpsertStyles(options.ConnectionString, styles);
            log?.Report("Styles synced.");
            cancellationToken.ThrowIfCancellationRequested();

            if (!options.IncludeSkus)
            {
                percent?.Report(100);
                log?.Report("Done (SKUs not requested).");
                return;
            }

            // Values are trimmed before Distinct, and anonymous types compare by value, so "Tee "
            // and "Tee" under the same brand collapse into one pair. The comparison is
            // case-sensitive, so "tee" stays separate. Styles with a blank name or brand get no
            // SKU fetch, even though UpsertStyles stored them.
            var stylePairs = styles
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.styleName) && !string.IsNullOrWhiteSpace(s.brandName))
                .Select(s => new { Style = s.styleName.Trim(), Brand = s.brandName.Trim() })
                .Distinct()
                .ToList();

            log?.Report($"Syncing SKUs for {stylePairs.Count} styles (pricing + swatches)…");

            // Negative ThrottleMs is clamped to 0; throttle is the value actually waited after
            // each pair.
            int baseThrottle = options.ThrottleMs < 0 ? 0 : options.ThrottleMs;
            int throttle = baseThrottle;

            for (int i = 0; i < stylePairs.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var p = stylePairs[i];
                // Progress counts completed pairs. With 8 pairs, i = 3 gives 3/8*100 = 37.5, which
                // Math.Round's default to-even rounding turns into 38. Clamping to 99 keeps 100
                // for the report after the loop, and Math.Max(1, …) guards the division.
                int pct = (int)Math.Round((i / (double)Math.Max(1, stylePairs.Count)) * 100);
                percent?.Report(Math.Min(99, Math.Max(0, pct)));

                string urlPath = SsActivewearClient.BuildProductsUrlPath(p.Style, p.Brand);

                log?.Report($"[{i + 1}/{stylePairs.Count}] Products: {p.Brand} {p.Style} ({client.Host}{urlPath})");

                // Only cancellation escapes this call; a skipped or failed pair comes back as an
                // empty list, so the loop just moves on.
                var products = await GetProductsWithRetryAsync(options.ConnectionString, client, p.Style, p.Brand, log, cancellationToken)
                    .ConfigureAwait(false);

                // A null or empty result writes nothing and leaves throttle unchanged.
                if (products != null && products.Count > 0)
                {
                    UpsertSkus(options.ConnectionString, products);

                    // Lowers throttle by 10 percent but never below baseThrottle. Starting from a
                    // base of 120, round(120 * 0.9) = 108, so Math.Max keeps the value at 120.
                    throttle = Math.Max(baseThrottle, (int)Math.Round(throttle * 0.9));
                }

                // No minimum delay (ThrottleMs can be 0)
                if (throttle > 0)
                    await Task.Delay(throttle, cancellationToken).ConfigureAwait(false);
            }

            percent?.Report(100);
            log?.Report("Done. SKUs synced.");
        }
        /// <summary>
        /// Fetches one pair's products with per-status retry rules and returns a list, possibly
        /// empty, instead of throwing; only cancellation propagates. 503 and 429 back off
        /// exponentially, and 404 is retried twice after a fixed wait. Any other error logs an
        /// error row and skips the pair at once.
        /// </summary>
        private static async Task<List<SsActivewearClient.Sku>> GetProductsWithRetryAsync(
            string connectionString,
            SsActivewearClient client,
            string style,
            string brand,
            IProgress<string> log,
            CancellationToken cancellationToken)
        {
            // Backoff for 503/429 doubles after each wait: 1500, 3000, 6000, 12000 and 24000 ms
            // across attempts 1 to 5. That is 46500 ms in total before attempt 6 gives up.
            int delayMs = 1500;
            const int maxAttempts = 6;

            // Used only for log messages and error rows; GetProducts itself receives the raw style
            // and brand.
            string urlPath = SsActivewearClient.BuildProductsUrlPath(style, brand);

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    return client.GetProducts(style, brand) ?? new List<SsActivewearClient.Sku>();
                }
                catch (SsActivewearClient.SsApiException ex) when (ex.StatusCode == 503 || ex.StatusCode == 429)
                {
                    if (attempt == maxAttempts)
                    {
                        log?.Report($"HTTP {ex.StatusCode} after {attempt} attempts. Skipping. ({client.Host}{urlPath})");
                        LogSyncErrorSafe(connectionString, "GetProducts", brand, style, urlPath, ex.StatusCode, ex.Message);
                        return new List<SsActivewearClient.Sku>();
                    }

                    // With the current starting delay and maxAttempts, the largest wait is 24000
                    // ms, so the 120000 ms cap only matters if either value is raised.
                    int wait = Math.Min(delayMs, 120000);
                    log?.Report($"Rate limited / unavailable (HTTP {ex.StatusCode}). Waiting {wait}ms then retry {attempt + 1}/{maxAttempts}…");
                    await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                    delayMs *= 2;
                }
                catch (SsActivewearClient.SsApiException ex) when (ex.StatusCode == 404)
                {
                    // 404 follows its own schedule. Attempts 1 and 2 each wait a flat 15000 ms and
                    // retry, and attempt 3 logs and skips. These waits use the shared attempt
                    // counter but leave delayMs untouched.
                    if (attempt < 3)
                    {
                        log?.Report($"HTTP 404 for {brand} {style}. Waiting 15000ms then retry {attempt + 1}/{maxAttempts}…");
                        await Task.Delay(15000, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    log?.Report($"HTTP 404. Skipping after {attempt} attempts. ({client.Host}{urlPath})");
                    LogSyncErrorSafe(connectionString, "GetProducts", brand, style, urlPath, ex.StatusCode, ex.Message);
                    return new List<SsActivewearClient.Sku>();
                }
                catch (SsActivewearClient.SsApiException ex)
                {
                    log?.Report($"HTTP {ex.StatusCode}. Skipping. ({client.Host}{urlPath})");
                    LogSyncErrorSafe(connectionString, "GetProducts", brand, style, urlPath, ex.StatusCode, ex.Message);
                    return new List<SsActivewearClient.Sku>();
                }
                catch (Exception ex)
                {
                    log?.Report("ERROR: " + ex.Message + ". Skipping. (" + client.Host + urlPath + ")");
                    LogSyncErrorSafe(connectionString, "GetProducts", brand, style, urlPath, null, ex.Message);
                    return new List<SsActivewearClient.Sku>();
                }


            }

            return new List<SsActivewearClient.Sku>();
        }

        /// <summary>
        /// Writes one error row over its own connection. Any failure here is discarded so the
        /// product loop continues, including a missing table or a null operation hitting the NOT
        /// NULL Operation column.
        /// </summary>
        private static void LogSyncErrorSafe(string connectionString, string operation, string brandName, string styleName, string urlPath, int? statusCode, string message)
        {
            try
            {
                const string sql = @"
INSERT INTO dbo.SS_SyncErrors
(
    OccurredUtc, Operation, BrandName, StyleName, UrlPath, StatusCode, Message
)
VALUES
(
    @OccurredUtc, @Operation, @BrandName, @StyleName, @UrlPath, @StatusCode, @Message
);";

                // Each null argument becomes DBNull.Value, because a SqlParameter whose Value is
                // null is not sent to SQL Server as NULL.
                ExecuteNonQuery(connectionString, sql,
                    new SqlParameter("@OccurredUtc", DateTime.UtcNow),
                    new SqlParameter("@Operation", (object)operation ?? DBNull.Value),
                    new SqlParameter("@BrandName", (object)brandName ?? DBNull.Value),
                    new SqlParameter("@StyleName", (object)styleName ?? DBNull.Value),
                    new SqlParameter("@UrlPath", (object)urlPath ?? DBNull.Value),
                    new SqlParameter("@StatusCode", (object)statusCode ?? DBNull.Value),
                    new SqlParameter("@Message", (object)message ?? DBNull.Value)
                );
            }
            catch
            {
                // swallow: logging should never crash sync
            }
        }

        /// <summary>
        /// Creates each table only when OBJECT_ID finds none, so a rerun changes nothing. An
        /// existing table never gains new or altered columns from these scripts.
        /// </summary>
        private static void EnsureTables(string connectionString)
        {
            const string sql = @"
IF OBJECT_ID('dbo.SS_Categories', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SS_Categories
    (
        CategoryID INT NOT NULL PRIMARY KEY,
        Name NVARCHAR(255) NULL,
        Image NVARCHAR(500) NULL,
        ParentCategoryID INT NULL,
        LastSyncedUtc DATETIME NOT NULL
    );
END;

IF OBJECT_ID('dbo.SS_Styles', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SS_Styles
    (
        StyleID INT NOT NULL PRIMARY KEY,
        PartNumber NVARCHAR(100) NULL,
        BrandName NVARCHAR(200) NULL,
        StyleName NVARCHAR(200) NULL,
        Title NVARCHAR(500) NULL,
        [Description] NVARCHAR(MAX) NULL,
        BaseCategory NVARCHAR(255) NULL,
        Categories NVARCHAR(500) NULL,
        CatalogPageNumber NVARCHAR(50) NULL,
        NewStyle BIT NULL,
        ComparableGroup INT NULL,
        CompanionGroup INT NULL,
        BrandImage NVARCHAR(500) NULL,
        StyleImage NVARCHAR(500) NULL,
        LastSyncedUtc DATETIME NOT NULL
    );
END;

IF OBJECT_ID('dbo.SS_Skus', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SS_Skus
    (
        Sku NVARCHAR(50) NOT NULL PRIMARY KEY,
        Gtin NVARCHAR(100) NULL,
        YourSku NVARCHAR(100) NULL,
        StyleID INT NULL,
        BrandName NVARCHAR(200) NULL,
        StyleName NVARCHAR(200) NULL,
        ColorName NVARCHAR(100) NULL,
        ColorCode NVARCHAR(50) NULL,
        ColorSwatchImage NVARCHAR(500) NULL,
        ColorFrontImage NVARCHAR(500) NULL,
        ColorSideImage NVARCHAR(500) NULL,
        ColorBackImage NVARCHAR(500) NULL,
        SizeName NVARCHAR(100) NULL,
        PiecePrice DECIMAL(18,2) NULL,
        SalePrice DECIMAL(18,2) NULL,
        CustomerPrice DECIMAL(18,2) NULL,
        LastSyncedUtc DATETIME NOT NULL
    );

    CREATE INDEX IX_SS_Skus_StyleID ON dbo.SS_Skus(StyleID);
END;";

            // The error table is created in a second batch; an exception from this first batch
            // propagates before that batch runs.
            ExecuteNonQuery(connectionString, sql);

            const string sqlErrors = @"
IF OBJECT_ID('dbo.SS_SyncErrors', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SS_SyncErrors
    (
        SyncErrorID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        OccurredUtc DATETIME NOT NULL,
        Operation NVARCHAR(50) NOT NULL,
        BrandName NVARCHAR(200) NULL,
        StyleName NVARCHAR(200) NULL,
        UrlPath NVARCHAR(600) NULL,
        StatusCode INT NULL,
        Message NVARCHAR(MAX) NULL
    );

    CREATE INDEX IX_SS_SyncErrors_OccurredUtc ON dbo.SS_SyncErrors(OccurredUtc);
END;";
            ExecuteNonQuery(connectionString, sqlErrors);

        }

        private static void UpsertCategories(string connectionString, List<SsActivewearClient.Category> categories)
        {
            // Null or empty input writes nothing; root categories are stored with a NULL parent.
            if (categories == null || categories.Count == 0) return;

            // Flatten recursive structure (root list)
            foreach (var c in categories)
            {
                UpsertCategoryRecursive(connectionString, c, null);
            }
        }

        /// <summary>
        /// Walks depth-first: each category is written before its children, and the children
        /// receive its ID as their parent. A null category, or one without an ID, is skipped along
        /// with its whole subtree, because the return comes before the recursion.
        /// </summary>
        private static void UpsertCategoryRecursive(string connectionString, SsActivewearClient.Category category, int? parentCategoryId)
        {
            if (category == null || !category.categoryID.HasValue) return;

            // Updates first and inserts only when @@ROWCOUNT shows no match, so an existing
            // CategoryID is overwritten, including a changed parent.
            const string sql = @"
UPDATE dbo.SS_Categories
SET Name = @Name,
    Image = @Image,
    ParentCategoryID = @ParentCategoryID,
    LastSyncedUtc = @LastSyncedUtc
WHERE CategoryID = @CategoryID;

IF @@ROWCOUNT = 0
BEGIN
    INSERT INTO dbo.SS_Categories (CategoryID, Name, Image, ParentCategoryID, LastSyncedUtc)
    VALUES (@CategoryID, @Name, @Image, @ParentCategoryID, @LastSyncedUtc);
END;";

            // UtcNow is read once per row, so LastSyncedUtc values within one sync differ
            // slightly.
            ExecuteNonQuery(connectionString, sql,
                new SqlParameter("@CategoryID", category.categoryID.Value),
                new SqlParameter("@Name", (object)category.name ?? DBNull.Value),
                new SqlParameter("@Image", (object)category.image ?? DBNull.Value),
                new SqlParameter("@ParentCategoryID", (object)parentCategoryId ?? DBNull.Value),
                new SqlParameter("@LastSyncedUtc", DateTime.UtcNow)
            );

            if (category.subCategories == null || category.subCategories.Count == 0) return;

            foreach (var child in category.subCategories)
            {
                UpsertCategoryRecursive(connectionString, child, category.categoryID.Value);
            }
        }

        private static void UpsertStyles(string connectionString, List<SsActivewearClient.Style> styles)
        {
            if (styles == null || styles.Count == 0) return;

            foreach (var s in styles)
            {
                // StyleID is the NOT NULL key, so rows without it are skipped; every other column
                // may be NULL.
                if (s == null || !s.styleID.HasValue) continue;

                const string sql = @"
UPDATE dbo.SS_Styles
SET PartNumber = @PartNumber,
    BrandName = @BrandName,
    StyleName = @StyleName,
    Title = @Title,
    [Description] = @Description,
    BaseCategory = @BaseCategory,
    Categories = @Categories,
    CatalogPageNumber = @CatalogPageNumber,
    NewStyle = @NewStyle,
    ComparableGroup = @ComparableGroup,
    CompanionGroup = @CompanionGroup,
    BrandImage = @BrandImage,
    StyleImage = @StyleImage,
    LastSyncedUtc = @LastSyncedUtc
WHERE StyleID = @StyleID;

IF @@ROWCOUNT = 0
BEGIN
    INSERT INTO dbo.SS_Styles
    (
        StyleID, PartNumber, BrandName, StyleName, Title, [Description], BaseCategory, Categories,
        CatalogPageNumber, NewStyle, ComparableGroup, CompanionGroup, BrandImage, StyleImage, LastSyncedUtc
    )
    VALUES
    (
        @StyleID, @PartNumber, @BrandName, @StyleName, @Title, @Description, @BaseCategory, @Categories,
        @CatalogPageNumber, @NewStyle, @ComparableGroup, @CompanionGroup, @BrandImage, @StyleImage, @LastSyncedUtc
    );
END;";

                ExecuteNonQuery(connectionString, sql,
                    new SqlParameter("@StyleID", s.styleID.Value),
                    new SqlParameter("@PartNumber", (object)s.partNumber ?? DBNull.Value),
                    new SqlParameter("@BrandName", (object)s.brandName ?? DBNull.Value),
                    new SqlParameter("@StyleName", (object)s.styleName ?? DBNull.Value),
                    new SqlParameter("@Title", (object)s.title ?? DBNull.Value),
                    new SqlParameter("@Description", (object)s.description ?? DBNull.Value),
                    new SqlParameter("@BaseCategory", (object)s.baseCategory ?? DBNull.Value),
                    new SqlParameter("@Categories", (object)s.categories ?? DBNull.Value),
                    new SqlParameter("@CatalogPageNumber", (object)s.catalogPageNumber ?? DBNull.Value),
                    new SqlParameter("@NewStyle", (object)s.newStyle ?? DBNull.Value),
                    new SqlParameter("@ComparableGroup", (object)s.comparableGroup ?? DBNull.Value),
                    new SqlParameter("@CompanionGroup", (object)s.companionGroup ?? DBNull.Value),
                    new SqlParameter("@BrandImage", (object)s.brandImage ?? DBNull.Value),
                    new SqlParameter("@StyleImage", (object)s.styleImage ?? DBNull.Value),
                    new SqlParameter("@LastSyncedUtc", DateTime.UtcNow)
                );
            }
        }

        private static void UpsertSkus(string connectionString, List<SsActivewearClient.Sku> skus)
        {
            if (skus == null || skus.Count == 0) return;

            foreach (var sku in skus)
            {
                // Sku is the primary key, so blank values are skipped. StyleID may be NULL, and
                // the table has no foreign key, so SKU rows need not match a stored style.
                if (sku == null || string.IsNullOrWhiteSpace(sku.sku)) continue;

                const string sql = @"
UPDATE dbo.SS_Skus
SET Gtin = @Gtin,
    YourSku = @YourSku,
    StyleID = @StyleID,
    BrandName = @BrandName,
    StyleName = @StyleName,
    ColorName = @ColorName,
    ColorCode = @ColorCode,
    ColorSwatchImage = @ColorSwatchImage,
    ColorFrontImage = @ColorFrontImage,
    ColorSideImage = @ColorSideImage,
    ColorBackImage = @ColorBackImage,
    SizeName = @SizeName,
    PiecePrice = @PiecePrice,
    SalePrice = @SalePrice,
    CustomerPrice = @CustomerPrice,
    LastSyncedUtc = @LastSyncedUtc
WHERE Sku = @Sku;

IF @@ROWCOUNT = 0
BEGIN
    INSERT INTO dbo.SS_Skus
    (
        Sku, Gtin, YourSku, StyleID, BrandName, StyleName, ColorName, ColorCode,
        ColorSwatchImage, ColorFrontImage, ColorSideImage, ColorBackImage,
        SizeName, PiecePrice, SalePrice, CustomerPrice, LastSyncedUtc
    )
    VALUES
    (
        @Sku, @Gtin, @YourSku, @StyleID, @BrandName, @StyleName, @ColorName, @ColorCode,
        @ColorSwatchImage, @ColorFrontImage, @ColorSideImage, @ColorBackImage,
        @SizeName, @PiecePrice, @SalePrice, @CustomerPrice, @LastSyncedUtc
    );
END;";

                // The value is passed without trimming; the check above only rejects blanks, so "
                // A1" and "A1" become different keys.
                ExecuteNonQuery(connectionString, sql,
                    new SqlParameter("@Sku", sku.sku),
                    new SqlParameter("@Gtin", (object)sku.gtin ?? DBNull.Value),
                    new SqlParameter("@YourSku", (object)sku.yourSku ?? DBNull.Value),
                    new SqlParameter("@StyleID", (object)sku.styleID ?? DBNull.Value),
                    new SqlParameter("@BrandName", (object)sku.brandName ?? DBNull.Value),
                    new SqlParameter("@StyleName", (object)sku.styleName ?? DBNull.Value),
                    new SqlParameter("@ColorName", (object)sku.colorName ?? DBNull.Value),
                    new SqlParameter("@ColorCode", (object)sku.colorCode ?? DBNull.Value),
                    new SqlParameter("@ColorSwatchImage", (object)sku.colorSwatchImage ?? DBNull.Value),
                    new SqlParameter("@ColorFrontImage", (object)sku.colorFrontImage ?? DBNull.Value),
                    new SqlParameter("@ColorSideImage", (object)sku.colorSideImage ?? DBNull.Value),
                    new SqlParameter("@ColorBackImage", (object)sku.colorBackImage ?? DBNull.Value),
                    new SqlParameter("@SizeName", (object)sku.sizeName ?? DBNull.Value),
                    new SqlParameter("@PiecePrice", (object)sku.piecePrice ?? DBNull.Value),
                    new SqlParameter("@SalePrice", (object)sku.salePrice ?? DBNull.Value),
                    new SqlParameter("@CustomerPrice", (object)sku.customerPrice ?? DBNull.Value),
                    new SqlParameter("@LastSyncedUtc", DateTime.UtcNow)
                );
            }
        }

        /// <summary>
        /// Opens, runs and disposes a fresh connection for each statement, so no transaction spans
        /// several rows. A failure partway through an upsert loop leaves the earlier rows committed
        /// and throws out to RunAsync.
        /// </summary>
        private static void ExecuteNonQuery(string connectionString, string sql, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                // Calls without parameters, like those from EnsureTables, pass an empty array,
                // which skips AddRange.
                if (parameters != null && parameters.Length > 0)
                    cmd.Parameters.AddRange(parameters);

                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
