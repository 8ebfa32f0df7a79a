using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using Finisar.SQLite;
using Mono.Data.Sqlite;
using Minerex.Financial.Core.Logging.Common;
using Minerex.Financial.Core.Logging.MessageSchema;

namespace MessageSchemaExample
{
	/// <summary>
	/// A logger sends one block of messages to a log server on this machine, which stores them in
	/// the SQLite file named on the command line and prints the rows.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: mono MessageSchemaExample.exe DATABASE_FILE");
				return 1;
			}

			// the logger's part: a process and its events, packed into one block
			DateTime now = DateTime.UtcNow;
			ProcessMessage process = new ProcessMessage("PROC-" + Guid.NewGuid().ToString("N").Substring(0, 8), now);
			process.Add(CoreProperty.ProcessHostName, Environment.MachineName, 0);
			process.Add(CoreProperty.ApplicationName, "MessageSchemaExample", 1);
			Guid tranId = Guid.NewGuid();
			EventMessage login = new EventMessage(Guid.NewGuid(), "1-10-1", 0x1, now, tranId, process.UnivProcessId);
			login.Add("User", Environment.UserName, 0);
			EventMessage order = new EventMessage(Guid.NewGuid(), "1-20-7", 0x2, now, tranId, process.UnivProcessId, login.MessageId);
			order.Add("Symbol", "ABC", 0);
			order.Add("Quantity", "100", 1);
			order.SetEndTime(now.AddSeconds(2));

			MemoryStream data = new MemoryStream();
			foreach (Message msg in new Message[] { process, login, order })
			{
				byte[] xml = msg.ToXml();
				data.Write(xml, 0, xml.Length);
			}
			MessageBlock block = new MessageBlock(3, 1, data.ToArray());

			// over TCP to the log server's port
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			NetworkMessage netMsg = new NetworkMessage();
			using (MsgWriter writer = new MsgWriter((IPEndPoint) listener.LocalEndpoint, 65536, 1000))
			{
				Socket socket = listener.AcceptSocket();
				writer.Send(block.ToXml());
				while (!netMsg.IsReady)
					MessageTranceiver.ReceiveNetworkMessage(socket, SocketFlags.None, ref netMsg);
				socket.Close();
			}
			listener.Stop();

			// the log server's part: read the block back and store its messages
			bool isNew = !File.Exists(args[0]);
			SQLiteConnection conn = new SQLiteConnection("Data Source=" + args[0] + ";Version=3;New=True");
			conn.Open();
			if (isNew)
			{
				SQLiteCommand cmd = conn.CreateCommand();
				cmd.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLiteSchema.sql"));
				cmd.ExecuteNonQuery();
			}
			foreach (MessageBlock received in MessageBlock.Deserialize(netMsg.Buffer, netMsg.HeaderSize, netMsg.MsgBodySize))
			{
				Console.WriteLine("Block {0}: {1} messages", received.SequenceNumber, received.NumMessages);
				foreach (Message msg in received.Messages)
					msg.InsertData(conn);
			}
			conn.Close();

			// the stand-in reader has no column getters, so the rows are read with Mono.Data.Sqlite
			using (SqliteConnection reader = new SqliteConnection("Data Source=" + args[0]))
			{
				reader.Open();
				foreach (string table in new string[] { "Processes", "ProcessProperties", "Events", "EventProperties" })
				{
					Console.WriteLine(table + ":");
					SqliteCommand cmd = reader.CreateCommand();
					cmd.CommandText = "SELECT * FROM " + table;
					using (SqliteDataReader rows = cmd.ExecuteReader())
					{
						while (rows.Read())
						{
							object[] values = new object[rows.FieldCount];
							rows.GetValues(values);
							Console.WriteLine("  " + string.Join(" | ", Array.ConvertAll(values, Convert.ToString)));
						}
					}
				}
			}
			return 0;
		}
	}
}
