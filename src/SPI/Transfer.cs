/*
 * Accumulates a byte-coded script of SPI steps for a port to run: each call appends a Cmd opcode
 * plus its arguments, and Read and ReadWrite also add to the expected reply length.
 * GetCommandBytes and GetReplySize report the totals so far, which nothing resets.
 */
using System;
using System.Collections.Generic;

namespace OpenOCD.SPI
{
	public class Transfer
	{
		private List<byte> mBuffer = new List<byte>();
		/// <summary>
		/// Holds the total of the lengths passed to Read and ReadWrite; Write and the chip-select
		/// and wait steps add nothing to it.
		/// </summary>
		private int mReplySize;

		public int TimeoutMs = 1000;    //Default 1s

		public enum Cmd
		{
			CS_L = 0x00,
			CS_H = 0x01,
			R = 0x02,
			W = 0x03,
			RW = 0x04,
			WAIT_BUSY_L = 0x05,
			WAIT_BUSY_H = 0x06,
			WAIT_IRQ_L = 0x07,
			WAIT_IRQ_H = 0x08,
			WAIT_US = 0x09
		}

		public void CsLow()
		{
			mBuffer.Add((byte)Cmd.CS_L);
		}

		public void CsHigh()
		{
			mBuffer.Add((byte)Cmd.CS_H);
		}

		public void Read(int len)
		{
			if (len < 0 || len > 65535)
			{
				throw new ArgumentException();
			}

			// The length goes as two bytes, low byte first, so Read(5) appends 02 05 00 and raises
			// the reply size by 5.
			mBuffer.Add((byte)Cmd.R);
			mBuffer.Add((byte)len);
			mBuffer.Add((byte)(len >> 8));

			mReplySize += len;
		}

		public void Write(byte[] data)
		{
			// Null or empty data appends nothing at all, not even the opcode.
			if (data == null || data.Length == 0)
			{
				return;
			}

			if (data.Length > 65535)
			{
				throw new ArgumentException();
			}

			mBuffer.Add((byte)Cmd.W);
			mBuffer.Add((byte)data.Length);
			mBuffer.Add((byte)(data.Length >> 8));
			mBuffer.AddRange(data);
		}

		public void ReadWrite(byte[] data)
		{
			if (data == null || data.Length == 0)
			{
				return;
			}

			if (data.Length > 65535)
			{
				throw new ArgumentException();
			}

			mBuffer.Add((byte)Cmd.RW);
			mBuffer.Add((byte)data.Length);
			mBuffer.Add((byte)(data.Length >> 8));
			mBuffer.AddRange(data);

			mReplySize += data.Length;
		}

		public void WaitBusyLow()
		{
			mBuffer.Add((byte)Cmd.WAIT_BUSY_L);
		}

		public void WaitBusyHigh()
		{
			mBuffer.Add((byte)Cmd.WAIT_BUSY_H);
		}

		public void WaitIrqLow()
		{
			mBuffer.Add((byte)Cmd.WAIT_IRQ_L);
		}

		public void WaitIrqHigh()
		{
			mBuffer.Add((byte)Cmd.WAIT_IRQ_H);
		}

		public void WaitMicroseconds(int microSeconds)
		{
			if (microSeconds < 0 || microSeconds > 16777215)
			{
				throw new ArgumentException();
			}

			// The delay goes as three bytes, low byte first, which is why values above 16777215
			// are rejected.
			mBuffer.Add((byte)Cmd.WAIT_US);
			mBuffer.Add((byte)(microSeconds));
			mBuffer.Add((byte)(microSeconds >> 8));
			mBuffer.Add((byte)(microSeconds >> 16));
		}

		public byte[] GetCommandBytes()
		{
			return mBuffer.ToArray();
		}

		public int GetReplySize()
		{
			return mReplySize;
		}
	}
}
