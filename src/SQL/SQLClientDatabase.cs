using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace TBMultiFunctionLibrary.SQL
{
	public class SQLClientDatabase
	{
		public SqlConnection Connection  = new SqlConnection();
		public string ConnectionString = "";
		public SQLClientDatabase()
		{
		}

		public SQLClientDatabase(string server, string db, string uid, string pass)
		{
			ConnectionString = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = db, UserID = uid, Password = pass }.ConnectionString;
			Connection.ConnectionString = ConnectionString;
		}

		///<summary>
		///Відкрити з'єднання
		///</summary>
		public  void OpenConnection()
		{
			// Guarding on state lets callers invoke this repeatedly without Open throwing on an
			// already open connection.
			if(Connection.State != ConnectionState.Open)
				Connection.Open();
		}
		/// <summary>
		///Закрити зв`язок
		/// </summary>
		public  void CloseConnection()
		{
			if(Connection.State != ConnectionState.Closed)
				Connection.Close();
		}
		///<summary>
		///Виконання SELECT'а та отримання результату в DataSet
		///</summary>
		public  DataSet Execute(string Sql)
		{ 
			// Відкриваєм з'єднання
			OpenConnection();
			// Створюємо об`єкт SqlCommand з необхідними параметрами
			SqlCommand Command = new SqlCommand(Sql, Connection);
			// Створюємо об`єкт DataSet
			DataSet ds=new DataSet();
			// Створюємо об`єкт SqlDataAdapter
			SqlDataAdapter da=new SqlDataAdapter(Command);
			try
			{
				// Заповнюємо наш DataSet даними з таблиці
				da.Fill(ds);
			}
			finally
			{
				//Закриваємо з'єднання
				CloseConnection();
			}
			// The data set is fully filled before the connection closes, so it stays usable
			// afterwards.
			return ds;
		}
		///<summary>
		///Виконання SELECT'а та отримання результату в DataSet
		///Overload Execute(SqlCommand Command)
		///використовує готовий SqlCommand
		///</summary>
		public  DataSet Execute(SqlCommand Command)
		{ 
			// Створюємо об`єкт DataSet
			DataSet ds=new DataSet();
			// Відкриваєм з'єднання
			OpenConnection();
			// Створюємо об`єкт SqlDataAdapter
			SqlDataAdapter da=new SqlDataAdapter(Command);
			try
			{
				// Заповнюємо наш DataSet даними з таблиці
				da.Fill(ds);
			}
			finally
			{
				//Закриваємо з'єднання
				CloseConnection();
			}
			// Uses the command's own connection for filling, while opening and closing only this
			// object's Connection.
			return ds;
		}
		///<summary>
		/// SqlDataReader a dorr;
		/// a = ExecuteReader(sql)
		///</summary>
		public  SqlDataReader ExecuteReader(string Sql)
		{
			// Відкриваєм з'єднання
			OpenConnection();
			// Створюємо об`єкт SqlCommand з необхідними параметрами
			SqlCommand Command = new SqlCommand(Sql, Connection);
			// Виконуємо sql та отримане значення помещаємо у SqlDataReader
			// З параметром CommandBehavior.CloseConnection закриваємо з'єдання, після виконання операції
			try
			{
				return Command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				CloseConnection();
				throw;
			}
		}
		///<summary>
		/// SqlDataReader a dorr;
		/// Overload ExecuteReader(SqlCommand Command)
		///</summary>
		public  SqlDataReader ExecuteReader(SqlCommand Command)
		{
			// Відкриваєм з'єднання
			Command.Connection.Open();
			// Виконуємо sql та отримане значення помещаємо у SqlDataReader
			// З параметром CommandBehavior.CloseConnection закриваємо з'єдання, після виконання операції
			try
			{
				return Command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				Command.Connection.Close();
				throw;
			}
		}
		///<summary>
		/// Object a;
		/// a = ExecuteScalar(sql)
		///</summary>
		public  object ExecuteScalar(string Sql)
		{
			// Створюємо об`єкт SqlCommand з необхідними параметрами
			SqlCommand Command = new SqlCommand(Sql, Connection);
			// Stays null when the query returns no rows; a database NULL comes back as DBNull
			// instead.
			Object o=null;
			try
			{
				// Відкриваєм з'єднання
				OpenConnection();
				// Присвоюємо з ExecuteScalar
				o=Command.ExecuteScalar();
			}
			catch(Exception e)
			{ throw e; }
			finally
			{ CloseConnection(); }
			// The finally block closes the shared connection even when the command throws.
			return o;
		}

		///<summary>
		///Overload ExecuteNonQuery(SqlCommand Command)
		///Метод реагує на поповнення бази даниних 
		///пример використовування
		///MyDataBase.ExecuteNonQuery("insert into mysql....")
		///</summary>
		public  int ExecuteNonQuery(string Sql)
		{
			// Створюємо об`єкт SqlCommand з необхідними параметрами
			SqlCommand Command = new SqlCommand(Sql, Connection);
			// ExecuteNonQuery returns -1 itself for statements that report no row count, such as
			// SELECT.
			int i=-1;
			try
			{
				// Відкриваєм з'єднання
				OpenConnection();
				// Присвоюємо з ExecuteNonQuery
				i=Command.ExecuteNonQuery();
			}
			catch(Exception e)
			{ throw e; }
			finally
			{ CloseConnection(); }
			return i;
		}

		///<summary>
		///Overload ExecuteNonQuery(SqlCommand Command)
		///Overload ExecuteNonQuery(string Sql)
		///</summary>
		public  int ExecuteNonQuery(SqlCommand Command)
		{
			// Opens the command's own connection directly, so it throws if that connection is
			// already open.
			int i=-1;
			try
			{
				// Відкриваєм з'єднання
				Command.Connection.Open();
				// Присвоюємо з ExecuteNonQuery
				i=Command.ExecuteNonQuery();
			}
			catch(Exception e)
			{ throw e; }
			finally
			{ Command.Connection.Close(); }
			return i;
		}

		///<summary>
		///передача поарметрів Sql
		///приклад використання 
		///ExecuteStoredProcedure("p_name",Param)
		///SqlParameter - здійснюється передача параметра 
		///и за замовчуванням повертає dataset.Таблицю
		///</summary>
		public  DataSet ExecuteStoredProcedure(string SPName,ref ArrayList Parameters)
		{
			DataSet ds=new DataSet();
			SqlCommand Command = new SqlCommand(SPName,Connection);
			// Parameters are added in list order and released after the call, so the same list can
			// be passed again.
			Command.CommandType=CommandType.StoredProcedure; 
			if(Parameters != null)
			{
				for(int i=0;i<Parameters.Count;i++)
				{
					Command.Parameters.Add(Parameters[i]);
				}
			}
			try
			{
				SqlDataAdapter da=new SqlDataAdapter(Command);
				// The adapter opens and closes the connection itself when it finds it closed, so
				// no explicit open is needed.
				da.Fill(ds);
			}
			catch(Exception e)
			{ throw e; }
			finally
			{ Command.Parameters.Clear(); }
			return ds;
		}

		///<summary>
		///передача поарметрів Sql
		///приклад використання 
		///ExecuteStoredProcedureReader("p_name",Param)
		///SqlParameter - здійснюється передача параметра 
		///и повертає SqlDataReader
		///</summary>
		public  SqlDataReader ExecuteStoredProcedureReader(string SPName,ref ArrayList Parameters)
		{
			SqlCommand Command = new SqlCommand();
			Command.Connection = Connection;
			Command.CommandText=SPName;
			Command.CommandType=CommandType.StoredProcedure; 
			if(Parameters != null)
			{
				for(int i=0;i<Parameters.Count;i++)
				{
					Command.Parameters.Add(Parameters[i]);
				}
			}
			// The caller must dispose the reader; with CloseConnection that also closes the shared
			// Connection.
			OpenConnection();
			try
			{
				return Command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				CloseConnection();
				throw;
			}
		}

		///<summary>
		///Примінітельно к MSSQL есть два способи запуска транзагцій ADO:
		///1. Использовать команду BEGIN TRAN...COMMIT/ROLLBACK THRAN, 
		///выполняя их как часть ExecuteNonQuery метода объекта Command.
		///2. Запускать програмно , вызывая метод BeginTransaction для 
		///объекта Connection и затем использовать методы CommitTransaction 
		///и Rollback для фиксирования изменений или для их отмены. 
		///
		///Данная функция является реализацией второго способа.
		///</summary>
		public  bool ExecuteTransaction(string[] Sql)
		{
			// Создаем массив для написания в случае отмены транзакции
			ArrayList command = new ArrayList(0); 
			// Открываем соединение
			OpenConnection();
			// Запускаем транзакцию
			SqlTransaction Transaction = Connection.BeginTransaction(IsolationLevel.Serializable, "Transaction");
			// Every statement runs on the same connection and Serializable transaction, in array
			// order; an empty array commits nothing.
			for(int i=0;i<Sql.Length;i++)
			{ 
				// Command object.
				SqlCommand Command = new SqlCommand(Sql[i], Connection, Transaction);
				try
				{
					// Выполняем каждый SQL-запрос последовательно
					Command.ExecuteNonQuery();
					// Заполняем массив вотменяемыми SQl-запросами
					command.Add(Command); 
				}
					// В случае ошибки откатываем изменения
				catch(Exception e2)
				{
					// Closing the connection rolls back the pending transaction, so a failure
					// undoes all earlier statements.
					Connection.Close();
					throw e2;
				}
			}
			// Reached only when every statement succeeded; returns true or throws, never false.
			Transaction.Commit (); 
			Connection.Close();
			return true;
		}
	}
}
