// A stand-in for SQL Server, not SQL Server: it speaks only as much of the TDS protocol as Mono's
// SqlClient uses to call the procedures GetVoteCount and IncrementPoll, and does what they do in
// src/datasource/schema.sql, with the counts held in memory while it runs.
// usage: mono SqlServer.exe [port], listening on 127.0.0.1 (port 1433 when none is given)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
	public class SqlServer
	{
		// the collation sent to the client: LCID 0x0409, code page 1252
		private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly Encoding charEncoding = Encoding.GetEncoding(1252);

		// vote counts per poll, then per choice
		private static Dictionary<string, SortedDictionary<string, int>> polls = new Dictionary<string, SortedDictionary<string, int>>();

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
			while (true) {
				new Thread(Serve).Start(listener.AcceptTcpClient());
			}
		}

		// answer each message of one connection until the client closes it
		private static void Serve(object client)
		{
			using (TcpClient tcpClient = (TcpClient)client) {
				NetworkStream stream = tcpClient.GetStream();
				byte type;
				byte[] message;
				while ((message = Receive(stream, out type)) != null) {
					MemoryStream answer = new MemoryStream();
					BinaryWriter writer = new BinaryWriter(answer, Encoding.Unicode);
					if (type == 0x12)
						PreLogin(writer);
					else if (type == 0x10)
						Login(writer);
					else if (type == 0x03)
						Call(new BinaryReader(new MemoryStream(message)), writer);
					else
						Done(writer, 0xFD, 0, 0);
					Send(stream, answer.ToArray());
				}
			}
		}

		// a message: its packets' payloads up to the one whose status marks it last
		private static byte[] Receive(Stream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do {
				if (!ReadFully(stream, header))
					return null;
				byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadFully(stream, payload))
					return null;
				message.Write(payload, 0, payload.Length);
			} while ((header[1] & 0x01) == 0);
			type = header[0];
			return message.ToArray();
		}

		private static bool ReadFully(Stream stream, byte[] buffer)
		{
			for (int read = 0, n; read < buffer.Length; read += n) {
				if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
					return false;
			}
			return true;
		}

		// a reply (type 0x04) in packets of at most 4096 bytes
		private static void Send(Stream stream, byte[] payload)
		{
			int offset = 0;
			do {
				int length = Math.Min(4088, payload.Length - offset);
				bool last = offset + length == payload.Length;
				byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 };
				stream.Write(header, 0, 8);
				stream.Write(payload, offset, length);
				offset += length;
			} while (offset < payload.Length);
		}

		// options: version, encryption not supported, instance, thread id, no mars
		private static void PreLogin(BinaryWriter writer)
		{
			byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++) {
				writer.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
				offset += options[i].Length;
			}
			writer.Write((byte)0xFF);
			foreach (byte[] option in options) {
				writer.Write(option);
			}
		}

		// any login is accepted: the collation, the acknowledgement, done
		private static void Login(BinaryWriter writer)
		{
			writer.Write((byte)0xE3);
			writer.Write((ushort)8);
			writer.Write(new byte[] { 7, 5 });
			writer.Write(collation);
			writer.Write((byte)0);

			string program = "SQL Server stand-in";
			writer.Write((byte)0xAD);
			writer.Write((ushort)(10 + program.Length * 2));
			writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)program.Length });
			writer.Write(program.ToCharArray());
			writer.Write(new byte[] { 1, 0, 0, 0 });
			Done(writer, 0xFD, 0, 0);
		}

		// a stored procedure call: GetVoteCount @PollName or IncrementPoll @PollName, @Vote
		private static void Call(BinaryReader reader, BinaryWriter writer)
		{
			reader.ReadBytes(reader.ReadInt32() - 4);
			string procedure = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
			reader.ReadUInt16();
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			while (reader.BaseStream.Position < reader.BaseStream.Length) {
				string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
				reader.ReadByte();
				byte sqlType = reader.ReadByte();
				reader.ReadBytes(7);
				int length = reader.ReadUInt16();
				if (length != 0xFFFF) {
					byte[] value = reader.ReadBytes(length);
					parameters[name] = sqlType == 0xE7 ? Encoding.Unicode.GetString(value) : charEncoding.GetString(value);
				}
			}

			long rows = 0;
			lock (polls) {
				SortedDictionary<string, int> counts;
				// A call without @PollName throws here and sends no reply at all, where SQL Server
				// returns an error message for a missing parameter.
				if (!polls.TryGetValue(parameters["@PollName"], out counts)) {
					counts = new SortedDictionary<string, int>();
					polls[parameters["@PollName"]] = counts;
				}

				// Any other procedure name gets an empty done here, where SQL Server answers a
				// procedure it cannot find with an error.
				if (procedure == "IncrementPoll") {
					// char pads with blanks, as in the schema's RTRIM
					string vote = parameters["@Vote"].TrimEnd(' ');
					int count;
					counts.TryGetValue(vote, out count);
					counts[vote] = count + 1;
					rows = 1;
				} else if (procedure == "GetVoteCount") {
					writer.Write(new byte[] { 0x81, 2, 0 });
					writer.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0xE7, 0, 1 });
					writer.Write(collation);
					WriteName(writer, "Vote");
					writer.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0x38 });
					WriteName(writer, "VoteCount");
					foreach (KeyValuePair<string, int> count in counts) {
						writer.Write((byte)0xD1);
						writer.Write((ushort)(count.Key.Length * 2));
						writer.Write(count.Key.ToCharArray());
						writer.Write(count.Value);
					}
					rows = counts.Count;
				}
			}
			Done(writer, 0xFE, 0x10, rows);
		}

		// a column name: its length in characters, then UTF-16
		private static void WriteName(BinaryWriter writer, string name)
		{
			writer.Write((byte)name.Length);
			writer.Write(name.ToCharArray());
		}

		private static void Done(BinaryWriter writer, byte token, ushort status, long count)
		{
			writer.Write(token);
			writer.Write(status);
			writer.Write((ushort)0);
			writer.Write(count);
		}
	}
}
