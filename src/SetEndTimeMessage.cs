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
	/// Valid MessageSchema object which represents the end of something, e.g.,
	/// the end of an event or process.
	/// </summary>
	public class SetEndTimeMessage : Message {

		#region Public instance variables

		public Guid MessageId = Guid.Empty;

		/// <summary>
		/// MinValue is written unchanged when no end time was set; nothing here checks it.
		/// </summary>
		public DateTime EndTime = DateTime.MinValue;

		#endregion

		#region Constructors

		public SetEndTimeMessage() {
		}

		public SetEndTimeMessage(Guid msgId) : this() {
			MessageId = msgId;
		}

		#endregion

		#region Public Methods

		public override void SetEndTime(DateTime endTime) {
			EndTime = endTime;
		}

		/// <summary>
		/// Inserts the message into the database. The end times are
		/// inserted into the EndTimes table in the logging database.
		/// </summary>
		/// <param name="connection">Database connection to which data should
		/// be written.</param>
		public override void InsertData(SqlConnection connection) {
			// Setup to insert into EndTimes table
			SqlCommand cmd = connection.CreateCommand();
			// Only the message id and end time are sent; the procedure decides which record they
			// close.
			cmd.CommandText = "DbLog_MessageEndTimes_ins_sp";
			cmd.CommandType = CommandType.StoredProcedure;

			// Initialize stored procedure parameters
			GetStoredProcParameters(cmd);

			// Set stored procedure parameters
			cmd.Parameters["@messageID"].Value = MessageId;
			cmd.Parameters["@endtime"].Value = EndTime;

			// Add to the endtimes table
			cmd.ExecuteNonQuery();
		}


		/// <summary>
		/// Writes the end time into the Events table of the SQLite
		/// database.
		/// </summary>
		/// <param name="connection">Database connection to which data should
		/// be written.</param>
		public override void InsertData(SQLiteConnection connection) {
			// Setup to update the end time in the Events table
			SQLiteCommand cmd = connection.CreateCommand();
			// The end time is stored as text in the same format as the XML, matched by the message
			// id's default Guid text.
			cmd.CommandText = "UPDATE Events SET EndTime = '" 
				+ EndTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ",
				DateTimeFormatInfo.InvariantInfo) + "' WHERE MessageID = '" 
				+ MessageId +"'";
			cmd.ExecuteNonQuery();
		}


		public static SetEndTimeMessage Parse(XmlElement elem) {
			SetEndTimeMessage msg = new SetEndTimeMessage();

			msg.MessageId = new Guid(elem.GetAttribute(MessageIdAttr));
			msg.EndTime = ParseTime(elem.GetAttribute(EndTimeAttr),
				"Invalid end time found in end time message");

			return msg;
		}


		public override string ToXmlString() {
			strBuilder.Length = 0;
			xmlWriter.WriteStartElement(MessageElem);
			xmlWriter.WriteAttributeString(MessageTypeAttr, 
				EndTimeMessageElem);

			xmlWriter.WriteAttributeString(MessageIdAttr,
				MessageId.ToString());
			xmlWriter.WriteAttributeString(EndTimeAttr,
				EndTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ",
				DateTimeFormatInfo.InvariantInfo));

			xmlWriter.WriteEndElement();

			return strBuilder.ToString();
		}

		#endregion
	}
}
