using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using IMOview.Util;

namespace IMOview.IO
{
	/// <summary>
	/// Postcondition: clean up()
	/// </summary>
	public class UssimoTransport : IDisposable
	{
		protected Logger logger = new Logger();

		public event LogHandler Logging
		{
			add { logger.Logging += value; }
			remove { logger.Logging -= value; }
		}

		private bool disposed = false;
		private object locker = new object();
		private Stream stream;
		private byte[] buffer = new byte[65536];
		private StringBuilder sb = new StringBuilder();

		public UssimoTransport(Stream stream)
		{
			logger.Source = this;

			this.stream = stream;
		}

		#region LineArrived

		public event Action<DateTime, string> LineArrived;

		#endregion
		#region Closed

		/// <summary>
		/// Closed will be called only once, Fires when the underlying transport 
		/// is closed by either end.
		/// null == graceful shutdown, anything else means something bad.
		/// </summary>
		public event Action<Exception> Closed;

		#endregion

		public void Start()
		{
			logger.Log("Start");
			DoRead();
		}
		private void DoRead()
		{
			lock (locker)
			{
				if( disposed ) return;

				ThreadPooling.QueueUserWorkItem(delegate
				{
					int bytesRead;
					try
					{
						bytesRead = stream.Read(buffer, 0, buffer.Length);
						if( bytesRead <= 0 )
							DoDispose(null);

						ProcessBuffer(bytesRead);
					}
					catch( Exception exc )
					{
						DoDispose(exc);
					}
				}
				);
			}
		}

		private void ProcessBuffer(int bytesRead)
		{
			int i;
			char c;
			lock (locker)
			{
				for( i = 0; i < bytesRead; i++ )
				{
					// Each byte becomes one char, so only single-byte text arrives intact;
					// multi-byte UTF-8 would be split into separate chars.
					c = (char)buffer[i];
					if( c == '\r' || c == '\n' )
					{
						// A "\r\n" pair ends one line, and the empty check stops the second byte
						// from raising an empty line.
						if( sb.Length > 0 )
						{
							string msg = sb.ToString();
							logger.LogFine("LineArrived", msg);
							if( LineArrived != null )
							{
								// Listeners run under locker, so a listener that calls Dispose or
								// blocks holds up further reads.
								ThreadPooling.ExecuteSynchronously(delegate
								{
									this.LineArrived.Invoke(DateTime.Now, msg);
								});
							}
							
							// Text after the last line break stays in sb and is joined with the
							// next read's bytes.
							sb.Length = 0;
						}
					}
					else
						sb.Append(c);
				}
			}
			// Queued outside the lock, so the next read waits until this buffer is fully split.
			DoRead();
		}

		private Queue<string> lineQueue = new Queue<string>();
		private object writeLocker = new object();
		public void WriteLine(string nextLine)
		{
			// Ensure outgoing lines are sent in the order that WriteLine(..) is called.
			lock( lineQueue )
				lineQueue.Enqueue(nextLine);

			ThreadPooling.QueueUserWorkItem(delegate
			{
				// Each work item takes whichever line is at the head and writes it before the next
				// item may take one, so lines reach the stream in the order they were queued.
				// lineQueue is not held while writing, so a failed write that disposes under
				// 'locker' never blocks a LineArrived listener that calls WriteLine.
				lock( writeLocker )
				{
					string line;
					lock( lineQueue )
						line = lineQueue.Dequeue();
					logger.LogFine("SendingLine", line);
					byte[] buffer = Encoding.UTF8.GetBytes(line + "\r\n");
					try
					{
						stream.Write(buffer, 0, buffer.Length);
					}
					catch( Exception exc )
					{
						DoDispose(exc);
					}
				}
			}
			);
		}


		private void DoDispose(Exception exc)
		{
			lock( locker )
			{
				if( disposed ) // avoid re-entrance
					return;      // typically happens when other end closes connection

				// Set before Closed is raised so that Closed fires only once, even if a later read
				// or write also fails.
				disposed = true;

				stream.Dispose();
				if(Closed != null) Closed(exc);
			}
		}

		public void Dispose()
		{
			DoDispose(null);
		}

	}
}
