using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Weldatia.Net.Sockets
{
	public partial class SecureSocket
	{
		private const int Requirements = (int)(ContextRequirements.ReplayDetect | ContextRequirements.SequenceDetect |
			ContextRequirements.Confidentiality | ContextRequirements.AllocateMemory | ContextRequirements.Stream);

		// SecBuffer types
		private const int EmptyBuffer = 0, DataBuffer = 1, TokenBuffer = 2, ExtraBuffer = 5, TrailerBuffer = 6, HeaderBuffer = 7;

		/// <summary>
		/// Starts the handshake for the host: sends the first token and returns the new context.
		/// </summary>
		private Int64 MapHostToCredentials(EndPoint EndPoint)
		{
			Int64 context = 0, expiry = 0;
			int attributes = 0;
			SecurityBufferDescriptor output = Describe(new int[] {TokenBuffer}, new byte[][] {null});
			try
			{
				int status = SecurityNativeMethods.InitializeSecurityContextW(ref sslCredentials, 0,
					((IPEndPoint)EndPoint).Address.ToString(), Requirements, 0, 0, 0, 0, ref context, ref output, ref attributes, ref expiry);
				if (status != (int)SecurityStatus.Status19)
					throw new ProtocolException("Could not initialize the security context " + status.ToString("x"), status);
				SendToken(output);
			}
			finally
			{
				Marshal.FreeHGlobal(output.Pointer);
			}
			return context;
		}

		/// <summary>
		/// Exchanges tokens with the server until the handshake is done; bytes received past its
		/// end are kept in initRead for the first Receive.
		/// </summary>
		private void SslDoClientHandshake()
		{
			byte[] received = new byte[0];
			byte[] chunk = new byte[16384];
			int status = (int)SecurityStatus.Status19;
			while (status != 0)
			{
				if (status == (int)SecurityStatus.Status25 || received.Length == 0)
				{
					int count = socket.Receive(chunk);
					if (count == 0) throw new ProtocolException("Connection closed during the handshake", status);
					Array.Resize(ref received, received.Length + count);
					Array.Copy(chunk, 0, received, received.Length - count, count);
				}
				SecurityBufferDescriptor input = Describe(new int[] {TokenBuffer, EmptyBuffer}, new byte[][] {received, null});
				SecurityBufferDescriptor output = Describe(new int[] {TokenBuffer}, new byte[][] {null});
				try
				{
					Int64 expiry = 0;
					int attributes = 0;
					status = SecurityNativeMethods.InitializeSecurityContextW(ref sslCredentials, ref sslContext, null, Requirements,
						0, 0, ref input, 0, ref sslContext, ref output, ref attributes, ref expiry);
					if (status == (int)SecurityStatus.Status25) continue;
					if (status != 0 && status != (int)SecurityStatus.Status19)
						throw new ProtocolException("Handshake failure " + status.ToString("x"), status);
					SendToken(output);
					SecurityBuffer extra = input.ReadBuffers()[1];
					received = Tail(received, extra.type == ExtraBuffer ? extra.size : 0);
				}
				finally
				{
					Marshal.FreeHGlobal(input.Pointer);
					Marshal.FreeHGlobal(output.Pointer);
				}
			}
			initRead = received.Length > 0 ? received : null;
		}

		/// <summary>
		/// Encrypts the data in records of at most the maximum message size, sends them on the raw
		/// socket and returns the count of plaintext bytes sent.
		/// </summary>
		private int SslEncode(byte[] buffer, int index, int size, SocketFlags flags)
		{
			SecurityNativeMethods.StreamSizes sizes = new SecurityNativeMethods.StreamSizes();
			int status = SecurityNativeMethods.QueryContextAttributes(ref sslContext, 4, ref sizes);
			if (status != 0) throw new ProtocolException("Could not query the stream sizes " + status.ToString("x"), status);
			for (int sent = 0; sent < size; )
			{
				byte[] data = new byte[Math.Min(size - sent, sizes.MaximumMessageSize)];
				Array.Copy(buffer, index + sent, data, 0, data.Length);
				SecurityBufferDescriptor message = Describe(new int[] {HeaderBuffer, DataBuffer, TrailerBuffer, EmptyBuffer},
					new byte[][] {new byte[sizes.HeaderSize], data, new byte[sizes.TrailerSize], null});
				try
				{
					status = SecurityNativeMethods.EncryptMessage(ref sslContext, 0, ref message, 0);
					if (status != 0) throw new ProtocolException("Encryption failure " + status.ToString("x"), status);
					SecurityBuffer[] record = message.ReadBuffers();
					socket.Send(new ArraySegment<byte>[] {new ArraySegment<byte>(record[0].Data),
						new ArraySegment<byte>(record[1].Data), new ArraySegment<byte>(record[2].Data)}, flags);
				}
				finally
				{
					Marshal.FreeHGlobal(message.Pointer);
				}
				sent += data.Length;
			}
			return size;
		}

		/// <summary>
		/// Decrypts one record from what initRead holds followed by the data given. Returns 0 with
		/// the plaintext (possibly empty) and keeps what follows the record in initRead; Status25
		/// while the record is incomplete; 0 with a null output when the peer has closed, or the
		/// TLS session, or nothing at all is there.
		/// </summary>
		private int SslDecrypt(byte[] data, int offset, int count, ref byte[] output)
		{
			output = null;
			if (count == 0 && (data != null || initRead == null)) return 0;
			int held = initRead == null ? 0 : initRead.Length;
			byte[] input = new byte[held + count];
			if (held > 0) Array.Copy(initRead, input, held);
			if (count > 0) Array.Copy(data, offset, input, held, count);
			initRead = null;

			SecurityBufferDescriptor message = Describe(new int[] {DataBuffer, EmptyBuffer, EmptyBuffer, EmptyBuffer},
				new byte[][] {input, null, null, null});
			try
			{
				int status = SecurityNativeMethods.DecryptMessage(ref sslContext, ref message, 0, 0);
				if (status == (int)SecurityStatus.Status25) initRead = input;
				// 0x00090317: the server has closed the TLS session.
				if (status == 0x00090317) return 0;
				if (status != 0) return status;
				SecurityBuffer[] buffers = message.ReadBuffers();
				SecurityBuffer plain = Array.Find(buffers, b => b.type == DataBuffer);
				SecurityBuffer extra = Array.Find(buffers, b => b.type == ExtraBuffer);
				output = plain == null ? new byte[0] : plain.Data;
				if (extra != null) initRead = Tail(input, extra.size);
				return 0;
			}
			finally
			{
				Marshal.FreeHGlobal(message.Pointer);
			}
		}

		/// <summary>
		/// Lays the buffers out in one native block, the buffer array first and then the bytes of
		/// each buffer that has contents; free it with Marshal.FreeHGlobal(descriptor.Pointer).
		/// </summary>
		private static SecurityBufferDescriptor Describe(int[] types, byte[][] contents)
		{
			int arraySize = NativeSecurityBuffer.Size * types.Length, total = arraySize;
			foreach (byte[] content in contents) if (content != null) total += content.Length;
			SecurityBufferDescriptor descriptor = new SecurityBufferDescriptor();
			descriptor.Count = types.Length;
			descriptor.Pointer = Marshal.AllocHGlobal(total);
			long next = descriptor.Pointer.ToInt64() + arraySize;
			for (int i = 0; i < types.Length; i++)
			{
				NativeSecurityBuffer buffer = new NativeSecurityBuffer();
				buffer.BufferType = types[i];
				if (contents[i] != null)
				{
					buffer.ByteCount = contents[i].Length;
					buffer.Buffer = new IntPtr(next);
					Marshal.Copy(contents[i], 0, buffer.Buffer, contents[i].Length);
					next += contents[i].Length;
				}
				Marshal.StructureToPtr(buffer, new IntPtr(descriptor.Pointer.ToInt64() + NativeSecurityBuffer.Size * i), false);
			}
			return descriptor;
		}

		/// <summary>
		/// Sends the first buffer's token, which the security package allocated, and frees it.
		/// </summary>
		private void SendToken(SecurityBufferDescriptor output)
		{
			SecurityBuffer token = output.ReadBuffers()[0];
			if (token.size > 0) socket.Send(token.Data);
			// The token's pointer follows its two int fields.
			SecurityNativeMethods.FreeContextBuffer(Marshal.ReadIntPtr(output.Pointer, 8));
		}

		private static byte[] Tail(byte[] data, int count)
		{
			byte[] tail = new byte[count];
			Array.Copy(data, data.Length - count, tail, 0, count);
			return tail;
		}
	}

	internal partial class SecurityBuffer
	{
		/// <summary>
		/// Copies the native buffer at the pointer: its type, size and bytes (zeros when it has no
		/// memory of its own).
		/// </summary>
		public SecurityBuffer(IntPtr pointer)
		{
			NativeSecurityBuffer native = (NativeSecurityBuffer)Marshal.PtrToStructure(pointer, typeof(NativeSecurityBuffer));
			type = native.BufferType;
			size = native.ByteCount;
			Data = new byte[size];
			if (native.Buffer != IntPtr.Zero && size > 0) Marshal.Copy(native.Buffer, Data, 0, size);
		}
	}
}
