/*
 * Runs DBConnection from the command line the way a page of the web app would. The first argument
 * picks the action and the second carries its text or SQL. An optional third argument becomes the
 * current request before any call, so the database can be chosen from that URL's subdomain. The
 * exit code is 0 on success, 2 for usage and 1 for any exception, whose message is printed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using WebScreenPrint.DataConnection;

namespace WebScreenPrint.Example
{
    /// <summary>
    /// Calls DBConnection as a page of the web app would:
    /// encrypt &lt;text&gt; | query "&lt;SQL&gt;" [&lt;page URL&gt;] | exec "&lt;SQL&gt;" [&lt;page URL&gt;]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                var db = new DBConnection();
                // The context is set before the switch for every action, including encrypt, so
                // DBConnection already sees the request when ConnectString runs.
                if (args.Length > 2)
                {
                    // The web host's part: the request whose subdomain picks the database.
                    HttpContext.Current = new HttpContext(new HttpRequest("", args[2], ""), new HttpResponse(TextWriter.Null));
                }

                // A verb without its second argument falls to the usage branch. For example, a
                // lone "query" becomes "" here and returns 2.
                switch (args.Length > 1 ? args[0] : "")
                {
                    case "encrypt":
                        Console.WriteLine(db.EncryptCode(args[1]));
                        return 0;
                    case "query":
                        Console.WriteLine(db.CheckForConfigFile() ? "bin/DB.config found." : "bin/DB.config not found.");
                        foreach (DataRow row in db.SDA(args[1]).Rows)
                        {
                            // string.Join calls ToString on each cell, so DBNull columns print as
                            // empty text between the separators.
                            Console.WriteLine(string.Join(" | ", row.ItemArray));
                        }
                        return 0;
                    case "exec":
                        db.CMD(new SqlCommand(args[1]), false);
                        return 0;
                    default:
                        Console.WriteLine("usage: encrypt <text> | query \"<SQL>\" [<page URL>] | exec \"<SQL>\" [<page URL>]");
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // SQL errors land here too. Only the message is printed, and the exit code is 1.
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
