// Stand-in for the Finisar.SQLite provider, which no package registry serves. It holds only the
// members that the message schema calls and hands the real work on to Mono's Mono.Data.Sqlite.
using System;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	/// <summary>
	/// A connection to a SQLite database file, e.g. "Data Source=log.db;Version=3;New=True".
	/// </summary>
	public class SQLiteConnection
	{
		private SqliteConnection connection = null;

		public SQLiteConnection(string connectionString)
		{
			connection = new SqliteConnection(connectionString);
		}

		public void Open()
		{
			connection.Open();
		}

		public void Close()
		{
			connection.Close();
		}

		public SQLiteCommand CreateCommand()
		{
			return new SQLiteCommand(connection.CreateCommand());
		}
	}

	public class SQLiteCommand
	{
		private SqliteCommand command = null;

		internal SQLiteCommand(SqliteCommand command)
		{
			this.command = command;
		}

		public string CommandText
		{
			get { return command.CommandText; }
			set { command.CommandText = value; }
		}

		public SqliteParameterCollection Parameters
		{
			get { return command.Parameters; }
		}

		public int ExecuteNonQuery()
		{
			return command.ExecuteNonQuery();
		}

		public SQLiteDataReader ExecuteReader()
		{
			return new SQLiteDataReader(command.ExecuteReader());
		}
	}

	public class SQLiteDataReader
	{
		private SqliteDataReader reader = null;

		internal SQLiteDataReader(SqliteDataReader reader)
		{
			this.reader = reader;
		}

		public bool Read()
		{
			return reader.Read();
		}

		public void Close()
		{
			reader.Close();
		}
	}
}
