/*
 * Calls the S&S Activewear V2 REST API with HTTP GET and turns the JSON responses into lists of
 * category, style or SKU objects. Each public fetch method builds a URL path and hands it to the
 * generic Get helper. Get joins the path to the host, attaches the customer number and API key as
 * network credentials, and deserializes the body. An HTTP error response becomes an SsApiException
 * that carries the status code and whatever body could be read. Failures with no response, such as
 * timeouts, propagate as the original WebException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace CybeRix.Classes
{
    /// <summary>
    /// Minimal S&S Activewear REST V2 client. DTO property names match S&S JSON.
    /// Nullable properties tolerate null values in JSON.
    /// </summary>
    internal sealed class SsActivewearClient
    {
        private readonly string _customerNumber;
        private readonly string _apiKey;
        private readonly string _host;
        private readonly JavaScriptSerializer _serializer;

        public string Host => _host;

        /// <summary>
        /// Null credentials become empty strings, and a blank host falls back to the public API
        /// address. A host with stray whitespace is trimmed; a trailing slash would still give a
        /// double slash, because paths are appended starting with "/".
        /// </summary>
        public SsActivewearClient(string customerNumber, string apiKey, string host = "https://api.ssactivewear.com")
        {
            _customerNumber = customerNumber ?? "";
            _apiKey = apiKey ?? "";
            _host = string.IsNullOrWhiteSpace(host) ? "https://api.ssactivewear.com" : host.Trim();
            // Raising MaxJsonLength lets the full style or category list deserialize instead of
            // tripping the serializer's default length limit.
            _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public List<Category> GetAllCategories()
        {
            return Get<List<Category>>("/v2/categories/");
        }

        public List<Style> GetAllStyles()
        {
            return Get<List<Style>>("/v2/styles/");
        }

        /// <summary>
        /// Thrown by Get for any response that isn't 200 OK; ResponseBody is null when the error
        /// body couldn't be read.
        /// </summary>
        internal sealed class SsApiException : Exception
        {
            public int StatusCode { get; }
            public string ResponseBody { get; }

            public SsApiException(int statusCode, string responseBody, Exception inner = null)
                : base(string.Format("S&S API request failed with HTTP {0}.", statusCode), inner)
            {
                StatusCode = statusCode;
                ResponseBody = responseBody;
            }
        }

        internal sealed class Category
        {
            public int? categoryID { get; set; }
            public string name { get; set; }
            public string image { get; set; }
            public int? parentCategoryID { get; set; }
            /// <summary>
            /// Nested categories use the same shape, so the tree deserializes recursively.
            /// </summary>
            public List<Category> subCategories { get; set; }
        }

        internal sealed class Style
        {
            public int? styleID { get; set; }
            public string partNumber { get; set; }
            public string brandName { get; set; }
            public string styleName { get; set; }
            public string title { get; set; }
            public string description { get; set; }
            public string baseCategory { get; set; }
            public string categories { get; set; }
            public string catalogPageNumber { get; set; }
            public bool? newStyle { get; set; }
            public int? comparableGroup { get; set; }
            public int? companionGroup { get; set; }
            public string brandImage { get; set; }
            public string styleImage { get; set; }
        }

        internal sealed class Sku
        {
            public string sku { get; set; }
            public string gtin { get; set; }
            public string yourSku { get; set; }
            public int? styleID { get; set; }
            public string brandName { get; set; }
            public string styleName { get; set; }
            public string colorName { get; set; }
            public string colorCode { get; set; }
            public string colorSwatchImage { get; set; }
            public string colorFrontImage { get; set; }
            public string colorSideImage { get; set; }
            public string colorBackImage { get; set; }
            public string sizeName { get; set; }
            public decimal? piecePrice { get; set; }
            public decimal? salePrice { get; set; }
            public decimal? customerPrice { get; set; }
        }

        /// <summary>
        /// Trims brand and style, joins them with a space, trims the result, then percent-encodes
        /// it as the style query value. Example: brand "B" and style "100" give
        /// "/v2/products/?style=B%20100"; with a null brand only "100" remains, and with both null
        /// the value is empty.
        /// </summary>
        public static string BuildProductsUrlPath(string styleName, string brandName)
        {
            string q = ((brandName ?? "").Trim() + " " + (styleName ?? "").Trim()).Trim();
            return "/v2/products/?style=" + Uri.EscapeDataString(q);
        }

        public List<Sku> GetProducts(string styleName, string brandName)
        {
            return Get<List<Sku>>(BuildProductsUrlPath(styleName, brandName));
        }

        /// <summary>
        /// Returns null without sending a request when the path is blank; otherwise issues a GET
        /// with 30-second connect and read/write timeouts.
        /// </summary>
        private T Get<T>(string urlPath) where T : class
        {
            if (string.IsNullOrWhiteSpace(urlPath))
                return null;
            string url = _host + urlPath;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Credentials = new NetworkCredential(_customerNumber, _apiKey);
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;

            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string body = sr.ReadToEnd();
                    // HttpWebRequest already throws for error statuses, so this check catches any
                    // other non-200 reply, such as 204, that arrived as a normal response.
                    if (resp.StatusCode != HttpStatusCode.OK)
                        throw new SsApiException((int)resp.StatusCode, body);
                    return _serializer.Deserialize<T>(body);
                }
            }
            catch (WebException wx)
            {
                // A response object exists when the server answered with an error status. Its body
                // is read best-effort, and a read failure leaves body null rather than hiding the
                // status code.
                HttpWebResponse er = wx.Response as HttpWebResponse;
                if (er != null)
                {
                    string body = null;
                    try
                    {
                        using (Stream s = er.GetResponseStream())
                        using (StreamReader sr = s == null ? null : new StreamReader(s))
                            body = sr == null ? null : sr.ReadToEnd();
                    }
                    catch { /* ignore */ }
                    throw new SsApiException((int)er.StatusCode, body, wx);
                }

                // With no response at all, such as a timeout, DNS or connection failure, the
                // WebException is rethrown unchanged with its stack trace.
                throw;
            }
        }
    }
}
