// Stand-in for the two-channel DALI module: a small program that opens the serial port named on
// its command line and answers the frames that CommDali sends, from a state of its own (memory
// pages and each channel's settings). It has its own framing code, written from the protocol's
// rules, not Comm's. Start: dotnet run --project stubs/DaliModule -- PORT
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace DaliModule
{
	class Program
	{
		const byte FLAG = 0x7F;
		const byte ESCAPE = 0x7E;
		const byte ESCAPE_MASK = 0x7E;

		const byte NAME_VERSION = 0x08;
		const byte NAME_DALI = 0xD8;

		// Chunk header: the size in the high bits, the id in the low nibble.
		const byte CHUNK_BYTE = 0x40;
		const byte CHUNK_U16 = 0x80;
		const byte CHUNK_U32 = 0xC0;
		const int CHUNK_SET_INDEX = 0;
		const int CHUNK_GROUPS = 3;
		const int CHUNK_SCENE = 4;

		// The chunks of a channel as the module sends them: id and size in bytes, with the scenes
		// after the groups.
		static readonly int[,] Layout = { { 1, 4 }, { 2, 1 }, { 3, 4 }, { 5, 2 }, { 6, 1 }, { 7, 1 }, { 9, 1 }, { 10, 1 }, { 11, 1 } };

		// The module's versions: comm module, then the two dimmer modules; the DALI interface.
		static readonly byte[] Versions = { 1, 4, 2, 0, 2, 1 };
		static readonly byte[] DaliVersion = { 0x01, 1, 5 };

		static readonly Dictionary<int, byte[]> Pages = new Dictionary<int, byte[]>();
		static Channel[] Channels = { new Channel(), new Channel() };

		/// <summary>
		/// One channel's settings, kept as values by chunk id, with the 16 scene levels apart.
		/// </summary>
		class Channel
		{
			// Power-on values: random address FFFFFF, short address FF, no groups, fade time 0,
			// fade rate 7, minimum 1, maximum, power-on and failure level 254.
			public uint[] Fields = { 0, 0xFFFFFF, 0xFF, 0, 0, 0, 7, 1, 0, 254, 254, 254 };
			public byte[] Scenes = { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 };
		}

		static void Main(string[] args)
		{
			SerialPort port = new SerialPort(args[0], 38400, Parity.None, 8, StopBits.One);
			List<byte> frame = new List<byte>();
			bool escape = false;

			port.Open();
			Console.WriteLine("DALI module stand-in on " + args[0]);

			for (; ; )
			{
				int b = port.ReadByte();

				if (b == FLAG)
				{
					byte sum = 0;

					foreach (byte f in frame)
					{
						sum += f;
					}
					// A frame whose bytes do not sum to 0 gets no answer.
					if (frame.Count >= 3 && sum == 0)
					{
						Answer(port, frame);
					}
					frame.Clear();
					escape = false;
				}
				else if (b == ESCAPE)
				{
					escape = true;
				}
				else
				{
					frame.Add((byte) (escape ? b ^ ESCAPE_MASK : b));
					escape = false;
				}
			}
		}

		/// <summary>
		/// frame: address, name, payload, checksum.
		/// </summary>
		static void Answer(SerialPort port, List<byte> frame)
		{
			List<byte> request = frame.GetRange(2, frame.Count - 3);
			List<byte> reply = null;

			if (frame[1] == NAME_VERSION)
			{
				reply = new List<byte>(Versions);
			}
			else if (frame[1] == NAME_DALI && request.Count > 0)
			{
				reply = Dali(request);
			}

			if (reply != null)
			{
				Send(port, frame[0], frame[1], reply);
			}
		}

		static byte[] Page(int page)
		{
			if (!Pages.ContainsKey(page))
			{
				Pages[page] = new byte[256];
				Array.Fill(Pages[page], (byte) 0xFF);
			}
			return Pages[page];
		}

		static List<byte> Dali(List<byte> request)
		{
			List<byte> reply = new List<byte> { (byte) (request[0] + 1) };

			switch (request[0])
			{
				case 0x10:		// DALI version
					reply.AddRange(DaliVersion);
					break;

				case 0x12:		// get memory page
					reply.AddRange(Page(request[1]));
					break;

				case 0x14:		// write memory: page, offset, bytes
					byte[] page = Page(request[1]);
					int offset = request[2];

					for (int i = 3; i < request.Count && offset < page.Length; i++)
					{
						page[offset++] = request[i];
					}
					break;

				case 0x16:		// erase page: answered as a get memory
					Array.Fill(Page(request[1]), (byte) 0xFF);
					reply[0] = 0x13;
					reply.AddRange(Page(request[1]));
					break;

				case 0x17:		// get params of a channel
					WriteChunks(Channels[request[1]], reply);
					break;

				case 0x19:		// write params: channel, chunks
					ReadChunks(Channels[request[1]], request);
					break;

				case 0x1B:		// reset params of both channels
					Channels = new[] { new Channel(), new Channel() };
					break;

				default:
					return null;
			}
			return reply;
		}

		static void WriteChunk(List<byte> reply, int id, int size, uint value)
		{
			reply.Add((byte) (id | (size == 1 ? CHUNK_BYTE : size == 2 ? CHUNK_U16 : CHUNK_U32)));
			for (int i = 0; i < size; i++)
			{
				reply.Add((byte) (value >> (8 * i)));
			}
		}

		static void WriteChunks(Channel channel, List<byte> reply)
		{
			for (int i = 0; i < Layout.GetLength(0); i++)
			{
				WriteChunk(reply, Layout[i, 0], Layout[i, 1], channel.Fields[Layout[i, 0]]);
				if (Layout[i, 0] == CHUNK_GROUPS)
				{
					WriteChunk(reply, CHUNK_SET_INDEX, 1, 0);
					foreach (byte scene in channel.Scenes)
					{
						WriteChunk(reply, CHUNK_SCENE, 1, scene);
					}
				}
			}
		}

		/// <summary>
		/// Chunks from the third request byte on; a scene chunk fills the slot at the index and
		/// moves it on.
		/// </summary>
		static void ReadChunks(Channel channel, List<byte> request)
		{
			int index = 0;

			for (int i = 2; i < request.Count; )
			{
				int head = request[i++];
				int size = (head & 0xC0) == CHUNK_BYTE ? 1 : (head & 0xC0) == CHUNK_U16 ? 2 : 4;
				uint value = 0;

				for (int k = 0; k < size; k++)
				{
					value |= (uint) request[i++] << (8 * k);
				}

				switch (head & 0x0F)
				{
					case CHUNK_SET_INDEX:
						index = (int) value;
						break;

					case CHUNK_SCENE:
						channel.Scenes[index++] = (byte) value;
						break;

					default:
						channel.Fields[head & 0x0F] = value;
						break;
				}
			}
		}

		static void Send(SerialPort port, byte address, byte name, List<byte> reply)
		{
			List<byte> wire = new List<byte> { FLAG };
			byte sum = 0;

			reply.Insert(0, name);
			reply.Insert(0, address);
			foreach (byte b in reply)
			{
				sum += b;
			}
			reply.Add((byte) -sum);
			foreach (byte b in reply)
			{
				if (b == FLAG || b == ESCAPE)
				{
					wire.Add(ESCAPE);
					wire.Add((byte) (b ^ ESCAPE_MASK));
				}
				else
				{
					wire.Add(b);
				}
			}
			wire.Add(FLAG);
			port.Write(wire.ToArray(), 0, wire.Count);
		}
	}
}
