/*
 * Checks LengthPrefixer's framing: a varint length followed by the message bytes, written either
 * as two writes or one. Reading returns each message in turn, keeps filling a body across one-byte
 * reads, and reports end of stream through the out flag. Oversized or malformed lengths throw
 * OverflowException, and a stream that ends partway through a message throws EndOfStreamException.
 */
using System;
using System.IO;
using Xunit;

namespace Reason.rsFrame.Tests
{
	public class LengthPrefixerTests
	{
		/// <summary>
		/// A MemoryStream that counts its writes and hands back at most one byte on each Read.
		/// </summary>
		private sealed class TrickleStream : MemoryStream
		{
			public int Writes;

			public override void Write(byte[] buffer, int offset, int count)
			{
				Writes++;
				base.Write(buffer, offset, count);
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				// Capping count at 1 makes every caller that needs several bytes loop until it has
				// them.
				return base.Read(buffer, offset, Math.Min(count, 1));
			}
		}

		private static byte[] Read(string hex, ulong maxSize)
		{
			// The end-of-stream flag is discarded because these cases are expected to throw.
			return LengthPrefixer.Read(new MemoryStream(Convert.FromHexString(hex)), maxSize, out _);
		}

		[Theory]
		[InlineData(false, 2)]
		[InlineData(true, 1)]
		public void Write_PutsTheVarintLengthBeforeTheMessage(bool singleWrite, int writes)
		{
			var message = new byte[300];
			// A nonzero last byte means a shifted or truncated body fails the comparison.
			message[299] = 0x7f;
			var stream = new TrickleStream();

			LengthPrefixer.Write(stream, message, singleWrite);

			var bytes = stream.ToArray();
			Assert.Equal(writes, stream.Writes);
			Assert.Equal(302, bytes.Length);
			// 300 is 0b1_0010_1100: the low seven bits 0x2C get the continuation bit (0xAC), then
			// 300 >> 7 = 2 gives 0x02.
			Assert.Equal(new byte[] { 0xAC, 0x02 }, bytes[..2]);
			Assert.Equal(message, bytes[2..]);
		}

		[Fact]
		public void Read_TakesEachMessageOffThenEndOfStream()
		{
			var stream = new MemoryStream();
			LengthPrefixer.Write(stream, new byte[] { 1, 2, 3 });
			LengthPrefixer.Write(stream, Array.Empty<byte>(), true);
			stream.Position = 0;

			Assert.Equal(new byte[] { 1, 2, 3 }, LengthPrefixer.Read(stream, 100, out var eos));
			Assert.False(eos);
			// An empty message returns an empty array with eos false; only the third read, at the
			// real end, sets eos.
			Assert.Empty(LengthPrefixer.Read(stream, 100, out eos));
			Assert.False(eos);
			Assert.Empty(LengthPrefixer.Read(stream, 100, out eos));
			Assert.True(eos);
		}

		[Fact]
		public void Read_FillsTheBodyFromShortReads()
		{
			var stream = new TrickleStream();
			LengthPrefixer.Write(stream, "abc"u8.ToArray());
			stream.Position = 0;

			Assert.Equal("abc"u8.ToArray(), LengthPrefixer.Read(stream, 100, out var eos));
			Assert.False(eos);
		}

		[Theory]
		// Past maxSize.
		[InlineData("0B", 10, true)]
		// ulong.MaxValue as Varint encodes it: past int.MaxValue.
		[InlineData("FFFFFFFFFFFFFFFFFF01", ulong.MaxValue, true)]
		// 2^64, past 64 bits.
		[InlineData("80808080808080808002", ulong.MaxValue, false)]
		// An eleventh byte.
		[InlineData("8080808080808080808001", ulong.MaxValue, false)]
		public void Read_ThrowsOverflowForTooBigLength(string hex, ulong maxSize, bool fromSizeCheck)
		{
			var error = Assert.Throws<OverflowException>(() => Read(hex, maxSize));
			// The exception text separates the maxSize check from an overflow while decoding the
			// varint.
			Assert.Equal(fromSizeCheck, error.Message == "Message is too big");
		}

		[Theory]
		// Inside the prefix, then at its tenth byte.
		[InlineData("80")]
		[InlineData("808080808080808080")]
		// Inside the body.
		[InlineData("05616263")]
		public void Read_ThrowsEndOfStreamWhenTheStreamEndsInsideAMessage(string hex)
		{
			// 05 announces five body bytes, but only three follow.
			Assert.Throws<EndOfStreamException>(() => Read(hex, 100));
		}
	}
}
