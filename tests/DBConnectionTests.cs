/*
 * Tests DBConnection against the SQL Server process shared through the "StandIns" collection. The
 * tests check that EncryptCode and DecryptCode round-trip, and how the connection string is
 * resolved: argument first, then the constructor field, then bin/DB.config, and empty without the
 * file. They also check parameterized writes through CMD read back through SDA, and choosing the
 * database by the request subdomain in HttpContext.Current.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using WebScreenPrint.DataConnection;
using Xunit;

namespace Tests
{
    [Collection("StandIns")]
    public sealed class DBConnectionTests
    {
        private static string Catalog(string connectString)
        {
            // The catalog is read back from the built string to show which database a call picked.
            return new SqlConnectionStringBuilder(connectString).InitialCatalog;
        }

        [Fact]
        public void EncryptCodeRoundTripsAndDecryptCodeRejectsOtherText()
        {
            var db = new DBConnection();
            // The non-ASCII character checks that the text encoding survives encryption and
            // decryption.
            Assert.Equal("pässword 1", db.DecryptCode(db.EncryptCode("pässword 1")));
            // Text that is not a cipher yields "" rather than an exception.
            Assert.Equal("", db.DecryptCode("not a cipher"));
        }

        [Fact]
        public void ConnectStringComesFromTheShippedFileWithArgumentThenFieldFirst()
        {
            var file = new SqlConnectionStringBuilder(new DBConnection().ConnectString());
            // These must match the port and login that SqlServerStandIn listens with, or every
            // other database test fails to connect.
            Assert.Equal(new[] { "127.0.0.1", "sa", "StandIn#1433", "WebScreenPrint" }, new[] { file.DataSource, file.UserID, file.Password, file.InitialCatalog });
            Assert.Equal("Field", Catalog(new DBConnection("Field").ConnectString()));
            Assert.Equal("Argument", Catalog(new DBConnection("Field").ConnectString("Argument")));

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "DB.config");
            // Moving the file makes it absent for this one assertion. The finally puts it back
            // even when the assertion fails, so later tests in this non-parallel run still find
            // it.
            File.Move(path, path + ".moved");
            try
            {
                Assert.Equal("", new DBConnection().ConnectString());
            }
            finally
            {
                File.Move(path + ".moved", path);
            }
        }

        [Fact]
        public void CmdWritesWithParametersAndSdaReadsBack()
        {
            var database = "orders" + Guid.NewGuid().ToString("N");
            var db = new DBConnection();
            // The third argument names the database, here one unique to this test, for both CMD
            // and SDA.
            db.CMD(new SqlCommand("CREATE TABLE Orders (OrderID INT NOT NULL PRIMARY KEY, Customer NVARCHAR(MAX) NULL, Total DECIMAL(18,2) NULL, Placed DATETIME NULL, Paid BIT NULL, Note NVARCHAR(50) NULL)"), false, database);
            var insert = new SqlCommand("INSERT INTO Orders (OrderID, Customer, Total, Placed, Paid, Note) VALUES (@OrderID, @Customer, @Total, @Placed, @Paid, @Note)");
            var placed = new DateTime(2026, 3, 4, 5, 6, 7);
            // At 5000 characters this is longer than 4000, the largest non-MAX nvarchar, so the
            // NVARCHAR(MAX) column has to keep the whole value.
            var customer = new string('x', 5000);
            insert.Parameters.AddWithValue("@OrderID", 7);
            insert.Parameters.AddWithValue("@Customer", customer);
            insert.Parameters.AddWithValue("@Total", 12.5m);
            insert.Parameters.AddWithValue("@Placed", placed);
            insert.Parameters.AddWithValue("@Paid", true);
            // DBNull.Value stores SQL NULL and comes back as DBNull.Value in the row below.
            insert.Parameters.AddWithValue("@Note", DBNull.Value);
            db.CMD(insert, false, database);

            var row = db.SDA("SELECT OrderID, Customer, Total, Placed, Paid, Note FROM Orders", database).Rows[0];
            // 12.5m stored in DECIMAL(18,2) reads back as 12.50. The two are equal because decimal
            // comparison ignores scale.
            Assert.Equal(new object[] { 7, customer, 12.50m, placed, true, DBNull.Value }, row.ItemArray);
            // SDA surfaces the server error as SqlException instead of returning an empty table.
            Assert.Throws<SqlException>(() => db.SDA("SELECT * FROM Missing", database));
        }

        [Fact]
        public void RequestSubdomainPicksAnExistingDatabaseElseTheFilesOne()
        {
            var db = new DBConnection();
            Assert.Equal("client1", db.GetSubDomain("http://client1.example.com/page.aspx"));
            // A host with no dot-separated label before the domain, such as localhost, yields null
            // rather than a name.
            Assert.Null(db.GetSubDomain("http://localhost/page.aspx"));

            // This first touches database client1 through SDA. The test then expects the client1
            // subdomain to be chosen, while the never-touched nosuch subdomain falls back to the
            // file's WebScreenPrint catalog.
            db.SDA("SELECT 1", "client1");
            try
            {
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://client1.example.com/page.aspx", ""), new HttpResponse(TextWriter.Null));
                Assert.Equal("client1", Catalog(db.ConnectString()));
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://nosuch.example.com/page.aspx", ""), new HttpResponse(TextWriter.Null));
                Assert.Equal("WebScreenPrint", Catalog(db.ConnectString()));
            }
            finally
            {
                // ConnectString reads this context, so it is cleared to keep later tests from
                // inheriting a request.
                HttpContext.Current = null;
            }
        }
    }
}
