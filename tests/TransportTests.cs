/*
 * Carries MessageBlocks over loopback TCP with MsgWriter and reads them back through
 * MessageTranceiver.ReceiveNetworkMessage, which fills a NetworkMessage across calls until
 * IsReady. One test starts the writer before anything listens and expects it to refuse sends, then
 * to connect once the port opens, and to deliver two large blocks in order, first over a blocking
 * socket and then over a non-blocking one. The other test runs two writers on their own threads
 * and expects each accepted socket to carry one writer's twenty blocks, whole and in sequence.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using Minerex.Financial.Core.Logging.MessageSchema;
using Xunit;

namespace Minerex.Financial.Core.Logging.MessageSchema.Tests
{
	public class TransportTests
	{
		private static MessageBlock Block(int seqNum, string processId)
		{
			ProcessMessage msg = new ProcessMessage(processId, DateTime.UtcNow);
			// A 70000-character value makes each block larger than 65536 bytes.
			msg.Add("Host", new string('h', 70000), 0);
			return new MessageBlock(1, seqNum, msg.ToXml());
		}

		// reads one network message from the socket and returns the block in its body
		private static MessageBlock Receive(Socket socket)
		{
			NetworkMessage msg = new NetworkMessage();
			// Makes at most 1000 tries and sleeps 10 ms after a call that returns zero or less, so
			// a message that never arrives fails the assertion instead of hanging the test.
			for (int i = 0; i < 1000 && !msg.IsReady; i++)
			{
				if (MessageTranceiver.ReceiveNetworkMessage(socket, SocketFlags.None, ref msg) <= 0)
					Thread.Sleep(10);
			}
			Assert.True(msg.IsReady);
			return (MessageBlock) Assert.Single(MessageBlock.Deserialize(msg.Buffer, msg.HeaderSize, msg.MsgBodySize));
		}

		[Fact]
		public void BlocksAreCarriedOverTcp()
		{
			// Takes a free port from the system and closes it again, so the writer starts out with
			// nothing listening.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			IPEndPoint endPoint = (IPEndPoint) listener.LocalEndpoint;
			listener.Stop();

			using (MsgWriter writer = new MsgWriter(endPoint, 65536, 100))
			{
				Assert.False(writer.IsConnected);
				Assert.Throws<InvalidOperationException>(() => writer.Send(new byte[1]));

				listener = new TcpListener(endPoint);
				listener.Start();
				for (int i = 0; i < 100 && !writer.IsConnected; i++)
					Thread.Sleep(50);
				Assert.True(writer.IsConnected);
				// The writer must have retried at least once while the port was closed.
				Assert.True(writer.NumReconnectAttempts > 0);

				Socket socket = listener.AcceptSocket();
				writer.Send(Block(1, "PROC-1").ToXml());
				writer.Send(Block(2, "PROC-2").ToXml());

				MessageBlock block = Receive(socket);
				Assert.Equal(1, block.SequenceNumber);
				Assert.Equal("PROC-1", ((ProcessMessage) Assert.Single(block.Messages)).UnivProcessId);

				// The second block is read from a non-blocking socket, which exercises Receive's
				// retry loop.
				socket.Blocking = false;
				block = Receive(socket);
				Assert.Equal(2, block.SequenceNumber);
				Assert.Equal("PROC-2", ((ProcessMessage) Assert.Single(block.Messages)).UnivProcessId);

				socket.Close();
				listener.Stop();
			}
		}

		[Fact]
		public void WritersSendingAtOnceKeepTheirBlocks()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			IPEndPoint endPoint = (IPEndPoint) listener.LocalEndpoint;
			MsgWriter[] writers = { new MsgWriter(endPoint, 65536, 1000), new MsgWriter(endPoint, 65536, 1000) };
			// Which socket belongs to which writer is not known, so the loop below learns each
			// socket's process id from its first block.
			Socket[] sockets = { listener.AcceptSocket(), listener.AcceptSocket() };
			for (int w = 0; w < 2; w++)
			{
				MsgWriter writer = writers[w];
				string processId = "PROC-" + w;
				new Thread(delegate() {
					for (int i = 0; i < 20; i++)
						writer.Send(new MessageBlock(1, i + 1, new ProcessMessage(processId, DateTime.UtcNow).ToXml()).ToXml());
				}).Start();
			}

			// each socket gets one writer's blocks, whole and in order
			foreach (Socket socket in sockets)
			{
				// A five-second timeout keeps a blocked receive from hanging the test.
				socket.ReceiveTimeout = 5000;
				string processId = null;
				for (int i = 0; i < 20; i++)
				{
					MessageBlock block = Receive(socket);
					Assert.Equal(i + 1, block.SequenceNumber);
					string received = ((ProcessMessage) Assert.Single(block.Messages)).UnivProcessId;
					// The first block sets the expected process id and every later block must
					// match it, so blocks from the two writers mixed on one socket fail here.
					Assert.Equal(processId == null ? received : processId, received);
					processId = received;
				}
				socket.Close();
			}
			foreach (MsgWriter writer in writers)
				writer.Dispose();
			listener.Stop();
		}
	}
}
