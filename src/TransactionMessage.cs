#region Using directives

using System;
using System.Data;
using System.Globalization;
using System.Data.SqlClient;
using System.Xml;

using Finisar.SQLite;


#endregion

namespace Minerex.Financial.Core.Logging.MessageSchema {
	/// <summary>
	/// Valid MessageSchema object which represents a transaction concept.
	/// </summary>
	public class TransactionMessage : Message {

		#region Internal constants

		internal const string TransactionIdAttr = "transactionId";

		#endregion

		#region Public instance variables

		public Guid SessionId = Guid.Empty;

		public Guid TransactionId = Guid.Empty;

		public DateTime StartTime = DateTime.MinValue;

		#endregion

		#region Constructors

		public TransactionMessage() {
		}

		public TransactionMessage(Guid sessionId, Guid tranId, 
			DateTime startTime) : this() {

			SessionId = sessionId;
			TransactionId = tranId;
			StartTime = startTime;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Transactions keep only a start time; an end time is ignored.
		/// </summary>
		public override void SetEndTime(DateTime endTime) {
			// Do nothing
		}

		/// <summary>
		/// Inserts the message into the database. The transactions are
		/// inserted into the Transactions table in the logging database.
		/// </summary>
		/// <param name="connection">Database connection to which data should
		/// be written.</param>
		public override void InsertData(SqlConnection connection) {
			// Setup to insert into Transactions table
			SqlCommand cmd = connection.CreateCommand();
			cmd.CommandText = "DbLog_Transactions_ins_sp";
			cmd.CommandType = CommandType.StoredProcedure;

			// Initialize stored procedure parameters
			GetStoredProcParameters(cmd);

			// Set stored procedure parameters
			cmd.Parameters["@sessionID"].Value = SessionId;
			cmd.Parameters["@transactionID"].Value = TransactionId;
			cmd.Parameters["@startTime"].Value = StartTime;

			// Add to the Transactions table
			cmd.ExecuteNonQuery();
		}


		/// <summary>
		/// Transactions are not written to SQLite; the call does nothing.
		/// </summary>
		public override void InsertData(SQLiteConnection connection) {
			// Do nothing
		}


		public static TransactionMessage Parse(XmlElement elem) {
			TransactionMessage msg = new TransactionMessage();

			msg.SessionId = new Guid(elem.GetAttribute(SessionIdAttr));
			msg.TransactionId = new Guid(elem.GetAttribute(TransactionIdAttr));
			msg.StartTime = ParseTime(elem.GetAttribute(StartTimeAttr),
				"Invalid start time found in transaction message");

			return msg;
		}

		
		/// <summary>
		/// No property list is written for a transaction, even when properties were added.
		/// </summary>
		public override string ToXmlString() {
			strBuilder.Length = 0;
			xmlWriter.WriteStartElement(MessageElem);
			xmlWriter.WriteAttributeString(MessageTypeAttr, 
				TransactionMessageElem);

			xmlWriter.WriteAttributeString(SessionIdAttr,
				SessionId.ToString());
			xmlWriter.WriteAttributeString(TransactionIdAttr,
				TransactionId.ToString());
			xmlWriter.WriteAttributeString(StartTimeAttr,
				StartTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ",
				DateTimeFormatInfo.InvariantInfo));
			xmlWriter.WriteEndElement();

			return strBuilder.ToString();
		}

		#endregion
	}
}
