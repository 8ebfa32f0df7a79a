/*
 * Builds one message of each kind and checks that the set survives a round trip through a
 * MessageBlock. The messages are written as concatenated XML, wrapped in a block, parsed back in
 * order with their types, fields and properties intact, and then written out again. A second test
 * feeds hand-made XML to Message.Deserialize and MessageBlock.Deserialize. It expects
 * ApplicationException for a non-numeric seqNum, a start time in ISO form, a block holding no
 * messages and a block lacking BlockSeqNumber.
 */
using System;
using System.IO;
using System.Collections;
using Minerex.Financial.Core.Logging.Common;
using Minerex.Financial.Core.Logging.MessageSchema;
using Xunit;

namespace Minerex.Financial.Core.Logging.MessageSchema.Tests
{
	public class MessageTests
	{
		/// <summary>
		/// A fixed UTC time with milliseconds, so the result of a round trip through the stored
		/// text format can be compared exactly; StorageTests reuses both times.
		/// </summary>
		internal static readonly DateTime Start = new DateTime(2010, 3, 5, 14, 7, 9, 123, DateTimeKind.Utc);
		internal static readonly DateTime End = Start.AddMinutes(5);

		// one message of each kind, with properties and end times where the kind keeps them
		internal static Message[] MessagesOfEachKind()
		{
			Guid sessionId = Guid.NewGuid();
			Guid tranId = Guid.NewGuid();

			ProcessMessage process = new ProcessMessage("PROC-1", Start);
			process.Add(CoreProperty.ProcessHostName, "host1", 0);
			// This value holds XML special characters, so the round trip also checks escaping.
			process.Add("Custom", "a <b> & 'c'", 1);
			process.SetEndTime(End);

			EventMessage evt = new EventMessage(Guid.NewGuid(), "0-70-105", 0x2A, Start, tranId, "PROC-1", Guid.NewGuid());
			evt.Add("Keyword", "value", 2);
			evt.SetEndTime(End);

			// Refers to the event only by its id and carries just an end time.
			SetEndTimeMessage endTime = new SetEndTimeMessage(evt.MessageId);
			endTime.SetEndTime(End);

			// The sub id is null, and the read-back test expects it to come back as null rather
			// than as an empty string.
			SessionMessage session = new SessionMessage(sessionId, "user", null, "desc", "127.0.0.1", Start, "PROC-1");
			session.Add("Screen", "main", 0);

			// The order matters, because the tests index the result: the event sits at 1, the
			// session at 4 and the transaction at 5.
			return new Message[] {
				process, evt, endTime,
				new GapMessage(Guid.NewGuid(), 3, Start, "PROC-1"),
				session,
				new TransactionMessage(sessionId, tranId, Start) };
		}

		[Fact]
		public void MessagesOfEachKindReadBackFromABlock()
		{
			Message[] written = MessagesOfEachKind();
			MemoryStream data = new MemoryStream();
			foreach (Message msg in written)
			{
				byte[] xml = msg.ToXml();
				data.Write(xml, 0, xml.Length);
			}

			// NumMessages matches the number of concatenated messages, and the sequence number is
			// 0.
			byte[] blockXml = new MessageBlock(written.Length, 0, data.ToArray()).ToXml();
			ArrayList blocks = MessageBlock.Deserialize(blockXml);

			MessageBlock block = (MessageBlock) Assert.Single(blocks);
			Assert.Equal(written.Length, block.NumMessages);
			Assert.Equal(0, block.SequenceNumber);
			Assert.Equal(written.Length, block.Messages.Count);
			for (int i = 0; i < written.Length; i++)
			{
				Assert.IsType(written[i].GetType(), block.Messages[i]);
				Assert.Equal(written[i].ToXmlString(), ((Message) block.Messages[i]).ToXmlString());
			}

			EventMessage evt = (EventMessage) block.Messages[1];
			Assert.Equal(0x2Au, evt.Category);
			Assert.Equal(Start, evt.StartTime);
			Assert.Equal(End, evt.EndTime);
			Assert.Equal("Keyword", ((Property) evt.properties[0]).Name);
			Assert.Equal(2, ((Property) evt.properties[0]).SeqNum);
			// A core property given as an enum value is read back under its enum name.
			Assert.Equal("ProcessHostName", ((Property) ((Message) block.Messages[0]).properties[0]).Name);
			Assert.Null(((SessionMessage) block.Messages[4]).SubId);

			// a block read back writes its messages again
			MessageBlock again = (MessageBlock) Assert.Single(MessageBlock.Deserialize(block.ToXml()));
			Assert.Equal(written.Length, again.Messages.Count);
			Assert.Equal(written[5].ToXmlString(), ((Message) again.Messages[5]).ToXmlString());
		}

		[Fact]
		public void BadMessagesAndBlocksAreRefused()
		{
			// a property whose seqNum is not a number
			Assert.Throws<ApplicationException>(() => Message.Deserialize(
				"<Message type=\"ProcessMessage\" processId=\"P\" startTime=\"2010-03-05 14:07:09:1230Z\">"
				+ "<PropertyList><Property name=\"a\" value=\"b\" seqNum=\"one\" /></PropertyList></Message>"));
			// a start time not in the format
			Assert.Throws<ApplicationException>(() => Message.Deserialize(
				"<Message type=\"TransactionMessage\" sessionId=\"" + Guid.NewGuid() + "\" transactionId=\""
				+ Guid.NewGuid() + "\" startTime=\"2010-03-05T14:07:09Z\" />"));

			// The block declares one message but holds no XML between its Messages tags, so it is
			// refused with this exact text.
			ApplicationException ex = Assert.Throws<ApplicationException>(() => MessageBlock.Deserialize(
				"<MessageBlock NumMessages=\"1\" BlockSeqNumber=\"3\"><Messages></Messages></MessageBlock>"));
			Assert.Equal("No XML data found in the message block", ex.Message);

			string gap = new GapMessage(Guid.NewGuid(), 1, Start, "P").ToXmlString();
			// BlockSeqNumber is left out, so the parser takes it as -1 and refuses it as negative,
			// even though the gap message itself is valid.
			ex = Assert.Throws<ApplicationException>(() => MessageBlock.Deserialize(
				"<MessageBlock NumMessages=\"1\"><Messages>" + gap + "</Messages></MessageBlock>"));
			Assert.Equal("Negative sequence number (-1) found in message block", ex.Message);
		}
	}
}
