using System;
using System.IO;
using IMOview.Util;

namespace IMOview.IO
{
	/// <summary>
	/// A Stream over a connection that is made by Open(); reads, writes and the read timeout go
	/// through to the open connection's stream.
	/// </summary>
	public abstract class StreamAdapter : Stream
	{
		protected Logger logger = new Logger();

		public event LogHandler Logging
		{
			add { logger.Logging += value; }
			remove { logger.Logging -= value; }
		}

		/// <summary>Set by Open() to the open connection's stream.</summary>
		protected Stream stream;

		protected StreamAdapter()
		{
			logger.Source = this;
		}

		public abstract void Open();

		public override int ReadTimeout
		{
			get { return stream.ReadTimeout; }
			set { stream.ReadTimeout = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return stream.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			stream.Write(buffer, offset, count);
		}

		public override void Flush()
		{
			stream.Flush();
		}

		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
