#region Using directives

using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml;

using Finisar.SQLite;


#endregion

namespace Minerex.Financial.Core.Logging.MessageSchema {
	/// <summary>
	/// Valid MessageSchema object which represents a gap concept.
	/// </summary>
	public class GapMessage : Message {

		#region Internal constants

		/// <summary>
		/// Attribute names for the gap count and gap time, used only by this message type.
		/// </summary>
		internal const string GapCountAttr = "gapCount";
		internal const string GapTimeAttr = "gapTime";

		#endregion

		#region Public instance variables

		public Guid MessageId = Guid.Empty;
		
		public int GapCount = 0;

		public string ProcessId = string.Empty;

		public DateTime GapTime = DateTime.MinValue;

		#endregion

		#region Constructors

		public GapMessage() {
		}

		public GapMessage(Guid msgId, int gapCount, 
			DateTime gapTime, string procId) : this() {
				MessageId = msgId;
				GapCount = gapCount;
				GapTime = gapTime;
				ProcessId = procId;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// A gap has only a point in time, so an end time is ignored.
		/// </summary>
		public override void SetEndTime(DateTime endTime) {
			// Do nothing
		}

		/// <summary>
		/// Inserts the message into the database. The gaps are
		/// inserted into the Gaps table in the logging database.
		/// </summary>
		/// <param name="connection">Database connection to which data should
		/// be written.</param>
		public override void InsertData(SqlConnection connection) {
			// Setup to insert into Gaps table
			SqlCommand cmd = connection.CreateCommand();
			cmd.CommandText = "DbLog_Gaps_ins_sp";
			cmd.CommandType = CommandType.StoredProcedure;

			// Initialize stored procedure parameters
			GetStoredProcParameters(cmd);

			// Set stored procedure parameters
			cmd.Parameters["@messageID"].Value = MessageId;
			cmd.Parameters["@gapCount"].Value = GapCount;
			cmd.Parameters["@processUID"].Value = ProcessId;
			cmd.Parameters["@gapTime"].Value = GapTime;

			// Add to the Gaps table
			cmd.ExecuteNonQuery();
		}


		/// <summary>
		/// Inserts the message into the database. The gaps are
		/// inserted into the Gaps table in the logging database.
		/// </summary>
		/// <param name="connection">Database connection to which data should
		/// be written.</param>
		public override void InsertData(SQLiteConnection connection) {
			// Setup to insert into Gaps table
			SQLiteCommand cmd = connection.CreateCommand();
			// GapTime is stored as text in the same format as the XML.
			cmd.CommandText = "INSERT INTO Gaps "+
					"(MessageID, GapCount, ProcessID, GapTime) VALUES ('"
				+ MessageId + "','" + GapCount + "','" 
				+ EscapeSql(ProcessId) + "','" + GapTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ",
				DateTimeFormatInfo.InvariantInfo) + "')";
			cmd.ExecuteNonQuery();
		}


		public static GapMessage Parse(XmlElement elem) {
			GapMessage msg = new GapMessage();

			msg.MessageId = new Guid(elem.GetAttribute(MessageIdAttr));
			msg.GapCount = int.Parse(elem.GetAttribute(GapCountAttr),
				NumberFormatInfo.InvariantInfo);
			msg.GapTime = ParseTime(elem.GetAttribute(GapTimeAttr),
				"Invalid gap time found in gap message");
			msg.ProcessId = elem.GetAttribute(ProcessIdAttr);

			return msg;
		}


		public override string ToXmlString() {
			strBuilder.Length = 0;
			xmlWriter.WriteStartElement(MessageElem);
			xmlWriter.WriteAttributeString(MessageTypeAttr, 
				GapMessageElem);

			xmlWriter.WriteAttributeString(MessageIdAttr,
				MessageId.ToString());
			// The invariant culture keeps the count's digits independent of the machine's locale.
			xmlWriter.WriteAttributeString(GapCountAttr,
				GapCount.ToString(NumberFormatInfo.InvariantInfo));
			xmlWriter.WriteAttributeString(GapTimeAttr,
				GapTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ",
				DateTimeFormatInfo.InvariantInfo));
			xmlWriter.WriteAttributeString(ProcessIdAttr,
				ProcessId);
			xmlWriter.WriteEndElement();

			return strBuilder.ToString();
		}


		#endregion

		#region Private methods

		private static string EscapeSql(string value) {
			return value == null ? null : value.Replace("'", "''");
		}

		#endregion
	}
}
