using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using TBMultiFunctionLibrary.SQL;

namespace TBMultiFunctionLibrary.Example
{
	///<summary>
	///Example of SQLClientDatabase: dotnet run --project example -- 127.0.0.1,14330
	///</summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			SQLClientDatabase db = new SQLClientDatabase(args.Length > 0 ? args[0] : "127.0.0.1,14330", "demo", "sa", "secret");
			Console.WriteLine("ExecuteNonQuery: " + db.ExecuteNonQuery("DROP TABLE IF EXISTS fruit; CREATE TABLE fruit (name nvarchar(50), price float)"));
			string[] names = { "apple", "pear" };
			double[] prices = { 1.25, 2.5 };
			for(int i = 0; i < names.Length; i++)
			{
				SqlCommand insert = new SqlCommand("INSERT INTO fruit VALUES (@name, @price)", db.Connection);
				insert.Parameters.AddWithValue("@name", names[i]);
				insert.Parameters.AddWithValue("@price", prices[i]);
				Console.WriteLine("ExecuteNonQuery(SqlCommand): " + db.ExecuteNonQuery(insert));
			}
			Print("Execute", db.Execute("SELECT name, price FROM fruit"));
			Console.WriteLine("ExecuteScalar: " + db.ExecuteScalar("SELECT COUNT(*) FROM fruit"));
			db.ExecuteNonQuery("CREATE OR ALTER PROCEDURE fruit_under @max float AS SELECT name, price FROM fruit WHERE price < @max");
			ArrayList parameters = new ArrayList { new SqlParameter("@max", 2.0) };
			// With @max 2.0 only apple (1.25) is listed, since pear's 2.5 is not below the limit.
			Print("ExecuteStoredProcedure", db.ExecuteStoredProcedure("fruit_under", ref parameters));
			// Prices double to 2.5 and 5 and then pear is deleted, so the last Print shows only
			// apple, 2.5.
			Console.WriteLine("ExecuteTransaction: " + db.ExecuteTransaction(new string[] { "UPDATE fruit SET price = price * 2", "DELETE FROM fruit WHERE name = 'pear'" }));
			Print("Execute", db.Execute("SELECT name, price FROM fruit"));
		}

		static void Print(string call, DataSet ds)
		{
			Console.WriteLine(call + ":");
			foreach(DataRow row in ds.Tables[0].Rows)
				Console.WriteLine("\t" + string.Join(", ", row.ItemArray));
		}
	}
}
