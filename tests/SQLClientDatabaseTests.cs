/*
 * Checks SQLClientDatabase's methods against a server started in-process by Server.Listen on a
 * free port over a new temporary SQLite file. The static Server address is set once, so every test
 * in the class shares that one database, while each test gets its own SQLClientDatabase in Db.
 * Tables stay in that database for the rest of the run, so a test that reused another test's table
 * name would fail at its CREATE TABLE.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using TBMultiFunctionLibrary.SQL;
using Xunit;

namespace TBMultiFunctionLibrary.Tests
{
	///<summary>
	///Every method of SQLClientDatabase, run against the SQL Server stand-in started here.
	///</summary>
	public class SQLClientDatabaseTests
	{
		static readonly string Server = "127.0.0.1," + SqlServerStandIn.Server.Listen(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
		SQLClientDatabase Db = new SQLClientDatabase(Server, "test", "sa", "secret");

		[Fact]
		public void ConnectOpensTwiceAndCloses()
		{
			Db.OpenConnection();
			// Opening a connection that is already open must not throw.
			Db.OpenConnection();
			Assert.Equal(ConnectionState.Open, Db.Connection.State);
			Db.CloseConnection();
			Assert.Equal(ConnectionState.Closed, Db.Connection.State);
		}

		[Fact]
		public void PasswordWithSemicolonConnects()
		{
			// A semicolon in the password must still give a connection string that opens.
			SQLClientDatabase db = new SQLClientDatabase(Server, "test", "sa", "pa;ss");
			db.OpenConnection();
			Assert.Equal(ConnectionState.Open, db.Connection.State);
			db.CloseConnection();
		}

		[Fact]
		public void ExecuteFillsDataSet()
		{
			Db.ExecuteNonQuery("CREATE TABLE people (id int, name nvarchar(50)); INSERT INTO people VALUES (1, 'Ann'), (2, 'Bob')");
			DataTable t = Db.Execute("SELECT id, name FROM people ORDER BY id").Tables[0];
			// Execute leaves the connection closed once the DataSet is filled.
			Assert.Equal(ConnectionState.Closed, Db.Connection.State);
			// Small integers come back as Int32, so the row equals { 2, "Bob" }.
			Assert.Equal(new object[] { 2, "Bob" }, t.Rows[1].ItemArray);
			SqlCommand command = new SqlCommand("SELECT name FROM people WHERE id = @id", Db.Connection);
			command.Parameters.AddWithValue("@id", 1);
			Assert.Equal("Ann", Db.Execute(command).Tables[0].Rows[0]["name"]);
		}

		[Fact]
		public void ReaderReadsRowsAndItsDisposalCloses()
		{
			Db.ExecuteNonQuery("CREATE TABLE prices (price float)");
			Db.ExecuteNonQuery("INSERT INTO prices VALUES (1.5)");
			using(SqlDataReader r = Db.ExecuteReader("SELECT price FROM prices"))
			{
				Assert.True(r.Read());
				Assert.Equal(1.5, r.GetDouble(0));
			}
			Assert.Equal(ConnectionState.Closed, Db.Connection.State);
			// The command brings its own connection, and disposing the reader must close that one
			// too.
			SqlCommand command = new SqlCommand("SELECT price * @k FROM prices", new SqlConnection(Db.ConnectionString));
			command.Parameters.AddWithValue("@k", 2.0);
			using(SqlDataReader r = Db.ExecuteReader(command))
			{
				Assert.True(r.Read());
				Assert.Equal(3.0, r.GetDouble(0));
			}
			Assert.Equal(ConnectionState.Closed, command.Connection.State);
		}

		[Fact]
		public void ScalarGivesFirstValueNullOrDBNull()
		{
			Db.ExecuteNonQuery("CREATE TABLE notes (text nvarchar(50)); INSERT INTO notes VALUES ('a'), (NULL)");
			Assert.Equal(2, Db.ExecuteScalar("SELECT COUNT(*) FROM notes"));
			// No row gives null, while a row whose value is NULL gives DBNull.Value.
			Assert.Null(Db.ExecuteScalar("SELECT text FROM notes WHERE text = 'none'"));
			Assert.Equal(DBNull.Value, Db.ExecuteScalar("SELECT text FROM notes WHERE text IS NULL"));
		}

		[Fact]
		public void NonQueryGivesRowsAffected()
		{
			Db.ExecuteNonQuery("CREATE TABLE items (id int)");
			SqlCommand command = new SqlCommand("INSERT INTO items VALUES (@id)", new SqlConnection(Db.ConnectionString));
			command.Parameters.AddWithValue("@id", 7);
			Assert.Equal(1, Db.ExecuteNonQuery(command));
			// Trace: items holds 7, the first INSERT copies it as 8 and the second adds 9. That
			// makes 2 rows affected in all, and SUM(id) below is 7 + 8 + 9 = 24.
			Assert.Equal(2, Db.ExecuteNonQuery("INSERT INTO items SELECT id + 1 FROM items; INSERT INTO items VALUES (9)"));
			Assert.Equal(-1, Db.ExecuteNonQuery("SELECT * FROM items"));
			Assert.Equal(24, Db.ExecuteScalar("SELECT SUM(id) FROM items"));
		}

		[Fact]
		public void StoredProcedureGivesDataSetAndReader()
		{
			Db.ExecuteNonQuery("CREATE TABLE stock (name nvarchar(50), count int); INSERT INTO stock VALUES ('pen', 5), ('ink', 3)");
			Db.ExecuteNonQuery("CREATE PROCEDURE stock_over @min int AS SELECT name FROM stock WHERE count > @min");
			ArrayList parameters = new ArrayList { new SqlParameter("@min", 4) };
			// @min 4 keeps only pen, with count 5.
			Assert.Equal("pen", Db.ExecuteStoredProcedure("stock_over", ref parameters).Tables[0].Rows[0][0]);
			parameters = new ArrayList { new SqlParameter("@min", 1) };
			// The dbo. prefix is accepted, and @min 1 returns pen and ink, then no more rows.
			using(SqlDataReader r = Db.ExecuteStoredProcedureReader("dbo.stock_over", ref parameters))
			{
				Assert.True(r.Read() && r.Read());
				Assert.False(r.Read());
			}
		}

		[Fact]
		public void TransactionCommitsAllOrNone()
		{
			Assert.True(Db.ExecuteTransaction(new string[] { "CREATE TABLE moves (id int)", "INSERT INTO moves VALUES (1)" }));
			// The second statement fails on a missing table, so the first INSERT must be undone
			// and the count below stays 1.
			Assert.Throws<SqlException>(() => Db.ExecuteTransaction(new string[] { "INSERT INTO moves VALUES (2)", "INSERT INTO nowhere VALUES (3)" }));
			Assert.Equal(1, Db.ExecuteScalar("SELECT COUNT(*) FROM moves"));
		}

		[Fact]
		public void SqlErrorsThrowSqlException()
		{
			// The procedure case passes a null parameter list by ref and must still raise
			// SqlException, not another exception type.
			ArrayList none = null;
			Assert.Throws<SqlException>(() => Db.Execute("SELECT * FROM nowhere"));
			Assert.Throws<SqlException>(() => Db.ExecuteReader("SELEC 1"));
			Assert.Throws<SqlException>(() => Db.ExecuteScalar("SELECT * FROM nowhere"));
			Assert.Throws<SqlException>(() => Db.ExecuteNonQuery("DELETE FROM nowhere"));
			Assert.Throws<SqlException>(() => Db.ExecuteStoredProcedure("no_such_procedure", ref none));
		}
	}
}
