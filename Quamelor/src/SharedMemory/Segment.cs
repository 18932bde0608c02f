using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Collections;

namespace Quamelor.SharedMemory
{
	/// <summary>
	/// A named channel between the server and one work process. Each side reads, in order, the blocks
	/// the other side wrote. Named shared memory and semaphores do not cross processes on Mono, so the
	/// segment is a named pipe: the creator listens, the process that opens the existing segment
	/// connects.
	/// </summary>
	public class Segment : IDisposable
	{
		// How long a read, or the first write before the other side connected, waits for it.
		public const int DefaultTimeout = 30000;

		private const byte NullBlock = 0;
		private const byte DataBlock = 1;
		private const byte SignalBlock = 2;

		private PipeStream pipe;
		private Queue blocks = new Queue();
		private bool signalled = false;
		private bool closed = false;
		private ManualResetEvent connected = new ManualResetEvent(false);
		private object writeLock = new object();

		public Segment(string name, SharedMemoryCreationFlag flag)
		{
			if (flag == SharedMemoryCreationFlag.OpenExisting)
			{
				NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
				pipe = client;
				try
				{
					client.Connect(DefaultTimeout);
				}
				catch (TimeoutException)
				{
					throw new SemaphoreTimeoutException("Segment " + name + " does not exist");
				}
				Connected();
			}
			else
			{
				NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
				pipe = server;
				server.BeginWaitForConnection(new AsyncCallback(ConnectionArrived), server);
			}
		}

		private void ConnectionArrived(IAsyncResult result)
		{
			try
			{
				((NamedPipeServerStream)result.AsyncState).EndWaitForConnection(result);
				Connected();
			}
			catch (Exception)
			{
				// Disposed before the other process connected.
			}
		}

		private void Connected()
		{
			connected.Set();
			Thread reader = new Thread(new ThreadStart(ReadBlocks));
			reader.IsBackground = true;
			reader.Start();
		}

		/// <summary>
		/// Reads the blocks the other side writes until it closes: [kind][length][bytes].
		/// </summary>
		private void ReadBlocks()
		{
			try
			{
				BinaryReader reader = new BinaryReader(pipe);
				while (true)
				{
					byte kind = reader.ReadByte();
					byte[] data = null;
					if (kind == DataBlock)
					{
						int length = reader.ReadInt32();
						data = reader.ReadBytes(length);
						if (data.Length != length)
						{
							break;
						}
					}
					lock (blocks)
					{
						if (kind == SignalBlock)
						{
							signalled = true;
						}
						else
						{
							blocks.Enqueue(data);
						}
						Monitor.PulseAll(blocks);
					}
				}
			}
			catch (Exception)
			{
				// The other side closed the segment.
			}
			lock (blocks)
			{
				closed = true;
				Monitor.PulseAll(blocks);
			}
		}

		private void Write(byte kind, byte[] data)
		{
			if (!connected.WaitOne(DefaultTimeout, false))
			{
				throw new SemaphoreTimeoutException("Timeout waiting for the other process to open the segment");
			}
			lock (writeLock)
			{
				BinaryWriter writer = new BinaryWriter(pipe);
				writer.Write(kind);
				if (kind == DataBlock)
				{
					writer.Write(data.Length);
					writer.Write(data);
				}
				writer.Flush();
			}
		}

		public void SetData(string data)
		{
			if (data == null)
			{
				Write(NullBlock, null);
			}
			else
			{
				Write(DataBlock, Encoding.UTF8.GetBytes(data));
			}
		}

		public void SetData(byte[] data)
		{
			Write(data == null ? NullBlock : DataBlock, data);
		}

		public byte[] GetRawData()
		{
			DateTime end = DateTime.Now.AddMilliseconds(DefaultTimeout);
			lock (blocks)
			{
				while (blocks.Count == 0)
				{
					Wait(end, "Timeout waiting for data from the other process");
				}
				return (byte[])blocks.Dequeue();
			}
		}

		public string GetData()
		{
			byte[] data = GetRawData();

			return data == null ? null : Encoding.UTF8.GetString(data);
		}

		/// <summary>
		/// Tells the other side that the first answer is written; data written before stays readable.
		/// </summary>
		public void SignalInitialWrite()
		{
			Write(SignalBlock, null);
		}

		public void WaitForInitialWrite(uint timeout)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeout);
			lock (blocks)
			{
				while (!signalled)
				{
					Wait(end, "Timeout waiting for the other process to write");
				}
			}
		}

		// Called holding the lock on blocks.
		private void Wait(DateTime end, string message)
		{
			int remaining = (int)(end - DateTime.Now).TotalMilliseconds;
			if (closed || remaining <= 0 || !Monitor.Wait(blocks, remaining))
			{
				throw new SemaphoreTimeoutException(message);
			}
		}

		public void Dispose()
		{
			lock (writeLock)
			{
				pipe.Dispose();
			}
			connected.Close();
		}
	}
}
