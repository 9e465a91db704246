// Stand-in for MelnoTec.Common PipeStream, ProxyStream, StreamWrapper (maker's stream helpers).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace MelnoTec.Common
{
	/// <summary>In-memory pipe between a writing and a reading thread: reads block until data arrives or the pipe is closed (end of data, or a failure); writes block while the buffer is full.</summary>
	public class PipeStream : Stream
	{
		private readonly byte[] m_buf;
		private int m_start, m_count;
		private bool m_closed;
		private Exception m_error;

		public PipeStream() : this(1024 * 1024) { }
		public PipeStream(int bufferSize) { m_buf = new byte[Math.Max(4096, bufferSize)]; }

		public override bool CanRead => true;
		public override bool CanWrite => !m_closed;
		public override bool CanSeek => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();

		public override int Read(byte[] buffer, int offset, int count)
		{
			lock (m_buf)
			{
				while (m_count == 0 && !m_closed) Monitor.Wait(m_buf);
				if (m_count == 0 && m_error != null) throw new IOException(m_error.Message, m_error);
				int n = Math.Min(count, m_count);
				for (int i = 0; i < n; i++) buffer[offset + i] = m_buf[(m_start + i) % m_buf.Length];
				m_start = (m_start + n) % m_buf.Length;
				m_count -= n;
				Monitor.PulseAll(m_buf);
				return n;
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			lock (m_buf)
			{
				while (count > 0)
				{
					while (m_count == m_buf.Length && !m_closed) Monitor.Wait(m_buf);
					if (m_closed) throw new IOException("The pipe is closed.");
					int n = Math.Min(count, m_buf.Length - m_count);
					for (int i = 0; i < n; i++) m_buf[(m_start + m_count + i) % m_buf.Length] = buffer[offset + i];
					m_count += n; offset += n; count -= n;
					Monitor.PulseAll(m_buf);
				}
			}
		}

		/// <summary>Ends the data: the reader gets the rest, then 0.</summary>
		public override void Close()
		{
			lock (m_buf) { m_closed = true; Monitor.PulseAll(m_buf); }
			base.Close();
		}

		/// <summary>Ends the data with a failure: the reader gets the rest, then an IOException with the error's message.</summary>
		public void Close(Exception error)
		{
			lock (m_buf) m_error = error;
			Close();
		}
	}

	/// <summary>Read-through wrapper that reports the number of bytes of each read.</summary>
	public class ProxyStream : Stream
	{
		private readonly Stream m_inner;

		public ProxyStream(Stream inner) { m_inner = inner; }

		public Action<int> ReadCallback { get; set; }

		public override bool CanRead => m_inner.CanRead;
		public override bool CanSeek => m_inner.CanSeek;
		public override bool CanWrite => m_inner.CanWrite;
		public override long Length => m_inner.Length;
		public override long Position { get => m_inner.Position; set => m_inner.Position = value; }
		public override void Flush() => m_inner.Flush();
		public override long Seek(long offset, SeekOrigin origin) => m_inner.Seek(offset, origin);
		public override void SetLength(long value) => m_inner.SetLength(value);
		public override void Write(byte[] buffer, int offset, int count) => m_inner.Write(buffer, offset, count);

		public override int Read(byte[] buffer, int offset, int count)
		{
			int n = m_inner.Read(buffer, offset, count);
			if (n > 0) ReadCallback?.Invoke(n);
			return n;
		}

		public override void Close()
		{
			m_inner.Close();
			base.Close();
		}
	}

	/// <summary>COM IStream over a .NET stream (read side), with a known size.</summary>
	public class StreamWrapper : IStream
	{
		private readonly Stream m_stream;
		private readonly long m_size;

		public StreamWrapper(Stream stream, long size) { m_stream = stream; m_size = size; }

		public Stream BaseStream => m_stream;

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			int total = 0, n;
			while (total < cb && (n = m_stream.Read(pv, total, cb - total)) > 0) total += n;
			if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, total);
		}

		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			m_stream.Write(pv, 0, cb);
			if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			long pos = m_stream.CanSeek ? m_stream.Seek(dlibMove, (SeekOrigin)dwOrigin) : 0;
			if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, pos);
		}

		public void Stat(out STATSTG pstatstg, int grfStatFlag) => pstatstg = new STATSTG { type = 2, cbSize = m_size };
		public void SetSize(long libNewSize) { }
		public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
		public void Commit(int grfCommitFlags) { }
		public void Revert() { }
		public void LockRegion(long libOffset, long cb, int dwLockType) { }
		public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
		public void Clone(out IStream ppstm) => throw new NotSupportedException();
	}
}
