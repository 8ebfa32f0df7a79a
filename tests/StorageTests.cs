/*
 * Checks how messages are stored. One test writes events, an end-time update, two process messages
 * sharing an id and a gap into a fresh SQLite file through the Finisar.SQLite classes. It then
 * reads every table back with Mono.Data.Sqlite as '|'-joined text. The other test fills in-memory
 * DataTables shaped like bulk-copy targets and checks which property table each value lands in.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Globalization;
using Finisar.SQLite;
using Mono.Data.Sqlite;
using Minerex.Financial.Core.Logging.MessageSchema;
using Xunit;

namespace Minerex.Financial.Core.Logging.MessageSchema.Tests
{
	public class StorageTests
	{
		private static readonly DateTime Start = MessageTests.Start;
		private static readonly DateTime End = MessageTests.End;

		private static string Time(DateTime time)
		{
			// Formats a time the way the stored columns are expected to hold it: a colon before
			// four fraction digits and a trailing Z. For example, 123 ms becomes ":1230". The
			// invariant culture keeps the separators independent of the machine's settings.
			return time.ToString("yyyy-MM-dd HH:mm:ss:ffffZ", DateTimeFormatInfo.InvariantInfo);
		}

		// the rows of a query, one a line, their columns joined with '|'
		private static string Rows(string dbFile, string sql)
		{
			using (SqliteConnection conn = new SqliteConnection("Data Source=" + dbFile))
			{
				conn.Open();
				SqliteCommand cmd = conn.CreateCommand();
				cmd.CommandText = sql;
				StringBuilder rows = new StringBuilder();
				using (SqliteDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						for (int i = 0; i < reader.FieldCount; i++)
							rows.Append(reader.GetValue(i)).Append(i < reader.FieldCount - 1 ? "|" : "\n");
					}
				}
				return rows.ToString();
			}
		}

		[Fact]
		public void MessagesAreStoredInSQLite()
		{
			// GetTempFileName creates an empty file, so the schema script is run on it straight
			// away.
			string dbFile = Path.GetTempFileName();
			SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbFile + ";Version=3;New=True");
			conn.Open();
			SQLiteCommand cmd = conn.CreateCommand();
			// The schema script is read from the test assembly's directory and must be copied
			// there.
			cmd.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLiteSchema.sql"));
			cmd.ExecuteNonQuery();

			Guid tranId = Guid.NewGuid();
			EventMessage open = new EventMessage(Guid.NewGuid(), "1-2-3", 0x2A, Start, tranId, "PROC-1");
			open.Add("Keyword", "it's", 0);
			open.Add("Other", "b", 1);
			open.InsertData(conn);
			// This event names the first one as its linked message and gets its own end time
			// before insertion.
			EventMessage closed = new EventMessage(Guid.NewGuid(), "4-5-6", 1, Start, tranId, "PROC-1", open.MessageId);
			closed.SetEndTime(End);
			closed.InsertData(conn);
			// Sets the first event's end time after its row was inserted; the Events check below
			// expects both rows to carry End.
			SetEndTimeMessage endTime = new SetEndTimeMessage(open.MessageId);
			endTime.SetEndTime(End);
			endTime.InsertData(conn);

			ProcessMessage process = new ProcessMessage("PROC-1", Start);
			process.Add("Host", "host1", 0);
			process.Add("User", "user1", 1);
			process.InsertData(conn);
			// A second process message with the same id. The checks expect one Processes row, with
			// Host replaced by host2 and User kept next to the new Version.
			process = new ProcessMessage("PROC-1", Start);
			process.Add("Host", "host2", 0);
			process.Add("Version", "1.0", 1);
			process.InsertData(conn);

			GapMessage gap = new GapMessage(Guid.NewGuid(), 3, Start, "PROC-1");
			gap.InsertData(conn);
			conn.Close();

			// The first event has no linked message, so its last column is Guid.Empty; its
			// category 0x2A is stored as 42.
			Assert.Equal(open.MessageId + "|1-2-3|42|PROC-1|" + tranId + "|" + Time(Start) + "|" + Time(End) + "|" + Guid.Empty + "\n"
				+ closed.MessageId + "|4-5-6|1|PROC-1|" + tranId + "|" + Time(Start) + "|" + Time(End) + "|" + open.MessageId + "\n",
				Rows(dbFile, "SELECT * FROM Events ORDER BY EventCode"));
			// The apostrophe in the first value is stored unchanged, and each property row carries
			// the event's transaction id.
			Assert.Equal(open.MessageId + "|Keyword|it's|" + tranId + "\n" + open.MessageId + "|Other|b|" + tranId + "\n",
				Rows(dbFile, "SELECT * FROM EventProperties ORDER BY Keyword"));
			Assert.Equal("PROC-1\n", Rows(dbFile, "SELECT * FROM Processes"));
			Assert.Equal("PROC-1|Host|host2\nPROC-1|User|user1\nPROC-1|Version|1.0\n",
				Rows(dbFile, "SELECT * FROM ProcessProperties ORDER BY Name"));
			Assert.Equal(gap.MessageId + "|3|PROC-1|" + Time(Start) + "\n", Rows(dbFile, "SELECT * FROM Gaps"));
			File.Delete(dbFile);
		}

		private static DataTable PropertyTable(string name)
		{
			DataTable table = new DataTable(name);
			table.Columns.Add("MessageID", typeof(Guid));
			table.Columns.Add("Name", typeof(string));
			// Values are capped at 8 characters in the short property table.
			table.Columns.Add("Value", typeof(string)).MaxLength = 8;
			table.Columns.Add("SeqNo", typeof(int));
			table.Columns.Add("StartTime", typeof(DateTime));
			return table;
		}

		[Fact]
		public void EventsFillTheBulkCopyTables()
		{
			DataTable messageTable = new DataTable("Messages");
			foreach (string column in new string[] { "MessageID", "TransactionID", "LinkedMessageID", "ProcessUID", "EventCode", "Category", "StartTime" })
				messageTable.Columns.Add(column, typeof(object));
			DataTable propTable = PropertyTable("Properties");
			DataTable extPropTable = PropertyTable("ExtProperties");
			// A MaxLength of -1 lifts the cap, so this table takes values of any length.
			extPropTable.Columns["Value"].MaxLength = -1;

			EventMessage evt = new EventMessage(Guid.NewGuid(), "1-2-3", 7, Start, Guid.NewGuid(), "PROC-1", Guid.NewGuid());
			// One value sits exactly at the 8-character cap and the next is one character over it,
			// which shows where the split between the two tables falls.
			evt.Add("Short", "12345678", 0);
			evt.Add("Long", "123456789", 1);
			evt.InsertData(messageTable, propTable, extPropTable);

			// Category is expected as the unsigned value 7u, and PreviousId fills the
			// LinkedMessageID column.
			Assert.Equal(new object[] { evt.MessageId, evt.TransactionId, evt.PreviousId, "PROC-1", "1-2-3", 7u, Start },
				((DataRow) Assert.Single(messageTable.Rows)).ItemArray);
			Assert.Equal(new object[] { evt.MessageId, "Short", "12345678", 0, Start }, ((DataRow) Assert.Single(propTable.Rows)).ItemArray);
			// The 9-character value goes to the extended table instead of the short one.
			Assert.Equal(new object[] { evt.MessageId, "Long", "123456789", 1, Start }, ((DataRow) Assert.Single(extPropTable.Rows)).ItemArray);
		}
	}
}
