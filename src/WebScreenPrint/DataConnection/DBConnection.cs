/*
 * Builds SQL Server connection strings from an XML file named DB.config in the application's bin
 * folder and runs ad-hoc queries and commands through them. ConnectString reads the server,
 * database, user and encrypted password from that file and decrypts the password with DecryptCode.
 * It picks the catalog from an explicit argument, then the instance's Database field, then a
 * database named after the current request's subdomain. SDA and CMD each open a fresh connection
 * per call through ConnectString. EncryptCode and DecryptCode share a TripleDES key derived from
 * the MD5 hash of the static Key string, so text encrypted by one is readable by the other.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;

namespace WebScreenPrint.DataConnection
{
    public class DBConnection
    {
        /// <summary>
        /// Catalog used by ConnectString when no per-call database is passed; an empty value falls
        /// through to the subdomain lookup.
        /// </summary>
        public string Database = "";
        /// <summary>
        /// Hashed with MD5 to form the 16-byte TripleDES key for both EncryptCode and DecryptCode.
        /// Changing it makes passwords already encrypted in DB.config undecryptable.
        /// </summary>
        private static readonly string Key = "REPLACE_WITH_CONFIG_KEY";

        public DBConnection(string strDatabase = "")
        {
            try
            {
                Database = strDatabase;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the query text through a SqlDataAdapter, which opens and closes the connection
        /// itself, and returns the filled table. A query with no matching rows yields a table with
        /// columns but no rows. If DB.config is missing, ConnectString returns an empty string and
        /// the adapter throws.
        /// </summary>
        public DataTable SDA(string query, string strDatabase = "")
        {
            try
            {
                var dt = new DataTable();
                using (var c = new SqlConnection(ConnectString(strDatabase)))
                {
                    using (var sda = new SqlDataAdapter(query, c))
                    {
                        sda.Fill(dt);
                    }
                }
                return dt;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Attaches the caller's command to a new connection, opens it and executes without reading
        /// results. The connection is disposed afterwards, while the command stays owned by the
        /// caller.
        /// </summary>
        public void CMD(SqlCommand query, bool swise, string strDatabase = "")
        {
            try
            {
                swise = false;
                using (var c = new SqlConnection(ConnectString(strDatabase)))
                {
                    query.Connection = c;
                    c.Open();
                    query.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool CheckForConfigFile()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "DB.config");
                if (File.Exists(path))
                {
                    
                    return true;
                }
                return false;
            }
            catch (Exception)
            {

                throw;
            }
        }

        public string ConnectString(string strDatabase = "")
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "DB.config");
                var cs = new SqlConnectionStringBuilder();
                if (File.Exists(path))
                {
                    var doc = new XmlDocument();
                    doc.Load(path);
                    
                    var serverList = doc.GetElementsByTagName("DBServer");
                    var dbnameList = doc.GetElementsByTagName("DataBase");
                    var userList = doc.GetElementsByTagName("UserID");
                    var passwordList = doc.GetElementsByTagName("Password");

                    // The lists are indexed in parallel, so the i-th DataBase, UserID and Password
                    // elements must belong to the i-th DBServer. With several entries each pass
                    // overwrites the builder, and the last entry's values are used.
                    for (var i = 0; i < serverList.Count; i++)
                    {
                        var server = serverList[i].Attributes["Path"].Value;
                        var dbname = dbnameList[i].Attributes["Name"].Value;
                        var user = userList[i].Attributes["Name"].Value;
                        var passwordEncrypted = passwordList[i].Attributes["Value"].Value;

                        // Catalog priority is the per-call argument, then the Database field, then
                        // the subdomain lookup, which keeps the file's name when no match is
                        // found.
                        if (!string.IsNullOrWhiteSpace(strDatabase))
                        {
                            dbname = strDatabase;
                        }
                        else if (!string.IsNullOrWhiteSpace(Database))
                        {
                            dbname = Database;
                        }
                        else
                        {
                            // ResolveSubDomainDatabase calls ConnectString with a non-empty name,
                            // so that inner call takes the first branch and does not recurse.
                            var subDomainDatabase = ResolveSubDomainDatabase(dbname);
                            if (!string.IsNullOrWhiteSpace(subDomainDatabase))
                            {
                                dbname = subDomainDatabase;
                            }
                        }

                        cs.UserID = user;
                        cs.Password = DecryptCode(passwordEncrypted);
                        cs.InitialCatalog = dbname;
                        cs.DataSource = server;
                        cs.ConnectTimeout = 30;

                    }

                    doc = null;
                }
                else
                {
                    // A missing DB.config yields an empty connection string rather than an
                    // exception.
                    return "";
                }

                return cs.ConnectionString;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Decodes base64, decrypts with TripleDES in ECB mode with PKCS7 padding, and reads the
        /// bytes as UTF-8. Any failure, such as malformed base64 or bad padding, returns an empty
        /// string, so a bad password surfaces later as a login failure.
        /// </summary>
        public string DecryptCode(string cipher)
        {
            try
            {
                using (var keyhash = new MD5CryptoServiceProvider())
                using (var des = new TripleDESCryptoServiceProvider
                              {
                                  Key = keyhash.ComputeHash(Encoding.UTF8.GetBytes(Key)),
                                  Mode = CipherMode.ECB,
                                  Padding = PaddingMode.PKCS7
                              })
                using (var ct = des.CreateDecryptor())
                {
                    var buff = Convert.FromBase64String(cipher);
                    var ret = ct.TransformFinalBlock(buff, 0, buff.Length);
                    return Encoding.UTF8.GetString(ret);
                }
            }
            catch
            {

                return "";
            }

        }

        /// <summary>
        /// Inverse of DecryptCode: UTF-8 bytes are encrypted and base64-encoded, giving values in
        /// the form DecryptCode reads from the Password attribute. Errors, including null text,
        /// return an empty string.
        /// </summary>
        public string EncryptCode(string text)
        {
            try
            {
                using (var keyhash = new MD5CryptoServiceProvider())
                using (var des = new TripleDESCryptoServiceProvider
                              {
                                  Key = keyhash.ComputeHash(Encoding.UTF8.GetBytes(Key)),
                                  Mode = CipherMode.ECB,
                                  Padding = PaddingMode.PKCS7
                              })
                using (var ct = des.CreateEncryptor())
                {
                    var buff = Encoding.UTF8.GetBytes(text);
                    var ret = ct.TransformFinalBlock(buff, 0, buff.Length);
                    return Convert.ToBase64String(ret, 0, ret.Length);
                }

            }
            catch
            {

                return "";
            }

        }

        public string GetSubDomain(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url) || url.Split('.').Length <= 1)
                {
                    return null;
                }

                url = url.Substring(0, url.LastIndexOf("/", StringComparison.Ordinal));
                var index1 = url.IndexOf(".", StringComparison.Ordinal);
                var index2 = url.IndexOf("/", StringComparison.Ordinal);
                return index1 > index2 && index2 >= 0 ? url.Substring(index2 + 2, index1 - index2 - 2) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the request's subdomain as the database name only if a database with that name
        /// exists, checked in master.sys.databases over a connection to the ClientDatabase catalog.
        /// With no request context, no subdomain, no match or any error, it returns the given
        /// default.
        /// </summary>
        private string ResolveSubDomainDatabase(string defaultDatabase)
        {
            try
            {
                var context = HttpContext.Current;
                if (context == null || context.Request == null || context.Request.Url == null)
                {
                    return defaultDatabase;
                }

                var requestUrl = context.Request.Url.ToString();
                var subDomain = GetSubDomain(requestUrl);
                if (string.IsNullOrWhiteSpace(subDomain))
                {
                    return defaultDatabase;
                }

                const string sql = "SELECT name FROM master.sys.databases WHERE name = @Name";
                using (SqlConnection conn = new SqlConnection(ConnectString("ClientDatabase")))
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    // The subdomain comes from the request URL, so it is passed as a parameter
                    // rather than spliced into the SQL text.
                    cmd.Parameters.AddWithValue("@Name", subDomain);
                    conn.Open();
                    var result = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches.
                    return result == null ? defaultDatabase : subDomain;
                }
            }
            catch
            {
                return defaultDatabase;
            }
        }
    }
}
