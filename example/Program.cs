using System;
using System.IO;
using System.Text;

namespace Reason.rsFrame.Example
{
	/// <summary>
	/// Frames each command-line argument as a message, prints the framed bytes, then reads the messages back.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var stream = new MemoryStream();
			// Every second message goes in a single write; the bytes are the same either way.
			for (var i = 0; i < args.Length; i++)
				LengthPrefixer.Write(stream, Encoding.UTF8.GetBytes(args[i]), i % 2 == 1);

			Console.WriteLine(BitConverter.ToString(stream.ToArray()));

			stream.Position = 0;
			while (true)
			{
				var message = LengthPrefixer.Read(stream, 1024, out var eos);
				if (eos)
					break;
				Console.WriteLine(Encoding.UTF8.GetString(message));
			}
		}
	}
}
