using System;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Minerex.Financial.Core.Logging.MessageSchema
{
	/// <summary>
	/// MsgWriter is a sending wrapper around TcpClient.
	/// </summary>
	public class MsgWriter : IDisposable
	{
		private int reconnectInterval;
		private Timer reconnectTimer = null;
		private int numReconnectAttempts = 0;

		private IPEndPoint ipEndPoint;
		private TcpClient connection = null;

		/// <summary>
		/// The timer starts before the first connect. A failed connect is swallowed, and the timer
		/// retries every reconnectInterval milliseconds.
		/// </summary>
		public MsgWriter(IPEndPoint ipEndPoint, int tcpBufSize, int reconnectInterval)
		{
            this.reconnectInterval = reconnectInterval;
            SetTimer();

			this.ipEndPoint = ipEndPoint;
			connection = new TcpClient();
			connection.SendBufferSize = tcpBufSize;
			try
			{
				connection.Connect(ipEndPoint);
			}
			catch (SocketException)
			{
				// will be trapped by timer
			}
		}

		public void Send(byte[] message)
		{
			Send(message, message.Length);
		}

		/// <summary>
		/// seqNo and numMsgs are always sent as 0. GetStream throws InvalidOperationException while
		/// not connected.
		/// </summary>
		public void Send(byte[] message, int messageSize)
		{
			NetworkStream stream = connection.GetStream();
			MessageTranceiver.SendNetworkMessage(stream, SocketFlags.None, message, messageSize, 0, 0);
		}
		
		public int NumReconnectAttempts
		{
			get
			{
				return this.numReconnectAttempts;
			}
		}
		
		/// <summary>
		/// GetStream throws when the client is not connected; no data is sent to probe the link.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				try
				{
					connection.GetStream();
				}
				catch (InvalidOperationException)
				{
					return false;
				}
				return true;
			}
		}
		
		private void SetTimer()
		{
            if (reconnectTimer == null)
            {
                reconnectTimer = new Timer();
                // Elapsed is raised on a thread-pool thread.
                reconnectTimer.Elapsed += new ElapsedEventHandler(ConnectionTest);

                reconnectTimer.Interval = reconnectInterval;
                reconnectTimer.Enabled = true;
                reconnectTimer.AutoReset = true;
            }
		}
		
		/// <summary>
		/// The event that gets fired every interval to test the connection
		/// status.
		/// </summary>
		/// <param name="source">The source of the event.</param>
		/// <param name="e">An ElapsedEventArgs that contains the event data.</param>
		private void ConnectionTest(object source, ElapsedEventArgs e)
		{
			if (!IsConnected)
				Reconnect();
		}
		
		/// <summary>
		/// Reconnects the session to the server.
		/// </summary>
		private void Reconnect()
		{
			try
			{
				connection.Close();
				//close the tcpClient before trying to connect again.
				//if this is not done, a sendBufferSize already in use exception
				// gets thrown.
				connection = new TcpClient();
				// Counted before Connect, so failed attempts count too; the count is never reset.
				numReconnectAttempts++;
				connection.Connect(ipEndPoint);
			}
			catch (SocketException)
			{
				// will be trapped by timer
			}
		}

        /////////////////////
        // IDisposable interface members

        public void Dispose()
        {
            // The timer is stopped first so it cannot reconnect after the connection is closed.
            this.reconnectTimer.Stop();
            this.reconnectTimer.Dispose();
            this.connection.Close();
        }
    }
}
