/*
 * Drives a radio chip over SPI by building Transfer scripts and passing them to IPort.DoTransfer;
 * each caller reads the reply of its single transfer at index 0. Every command is a 16-bit Cmds
 * opcode sent high byte first, usually followed by a second chip-select cycle that reads the
 * reply, and every caller here discards that reply's first byte. The firmware methods gate on the
 * version: EnterBootloader returns a version carrying the bootloader byte, which Erase and
 * ExitBootloader accept so that they skip their own GetVersion round trip. The almanac methods
 * read the device almanac or its CRC, compare either with a 2580-byte server almanac, and write a
 * server almanac back.
 */
using System;
using System.Threading.Tasks;

namespace OpenOCD.SPI
{
	public class LR1110Driver
	{
		/// <summary>
		/// Port that runs every script this class builds.
		/// </summary>
		private IPort mPort;

		public LR1110Driver(IPort port)
		{
			mPort = port;
		}

		/// <summary>
		/// Builds a command frame from the two opcode bytes, high byte first, followed by len
		/// payload bytes taken from offset; a negative len means the rest of the payload. A null or
		/// empty payload yields the two opcode bytes alone, and offset and len are then left
		/// unchecked. Example: SYSTEM_REBOOT with {0x03} gives {0x01, 0x18, 0x03}.
		/// </summary>
		private byte[] Prepend(Cmds cmd, byte[] payload = null, int offset = 0, int len = -1)
		{
			byte[] bytes;

			if (payload != null && payload.Length > 0)
			{
				if (offset < 0 || offset > payload.Length)
					throw new ArgumentException("Invalid offset");
				if (len < 0)
					len = payload.Length - offset;
				else if (len > payload.Length - offset)
					throw new ArgumentException("Invalid length");
				bytes = new byte[2 + len];
				bytes[0] = (byte)((uint)cmd >> 8);
				bytes[1] = (byte)cmd;
				Array.Copy(payload, offset, bytes, 2, len);
			}
			else
			{
				bytes = new byte[] { (byte)((uint)cmd >> 8), (byte)cmd };
			}

			return bytes;
		}

		public async Task Wakeup()
		{
			// Only toggles chip select, with no data, then waits for busy to fall before the port
			// reports completion.
			Transfer transfer = new Transfer();
			transfer.CsLow();
			transfer.CsHigh();
			transfer.WaitBusyLow();

			await mPort.DoTransfer(new Transfer[] { transfer });
		}

		public async Task<uint> GetVersion()
		{
			Transfer transfer = new Transfer();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Write(Prepend(Cmds.SYSTEM_GET_VERSION, null));
			transfer.CsHigh();
			transfer.WaitBusyLow();
			transfer.CsLow();
			// Five bytes come back: byte 0 is skipped and bytes 1 to 4 form the version, most
			// significant first.
			transfer.Read(5);
			transfer.CsHigh();
			transfer.WaitBusyLow();

			byte[][] rxBytes = await mPort.DoTransfer(new Transfer[] { transfer });

			return
				(((uint)rxBytes[0][1]) << 24) +
				(((uint)rxBytes[0][2]) << 16) +
				(((uint)rxBytes[0][3]) << 8) +
				((uint)rxBytes[0][4]);
		}

		/// <summary>
		/// Tests bits 16 to 23 of the version; 0x12DF3456 has 0xDF there and so counts as
		/// bootloader.
		/// </summary>
		public static bool IsBootloader(uint version)
		{
			return ((version >> 16) & 0xFF) == 0xDF;
		}

		/// <summary>
		/// Tests the same byte as IsBootloader, matched against 0x01 here and against 0x02 in
		/// IsModem.
		/// </summary>
		public static bool IsTransceiver(uint version)
		{
			return ((version >> 16) & 0xFF) == 0x01;
		}

		public static bool IsModem(uint version)
		{
			return ((version >> 16) & 0xFF) == 0x02;
		}

		/// <summary>
		/// Reads the version when none is given and returns it unchanged if it already has the
		/// bootloader byte; otherwise sends SYSTEM_REBOOT with argument 0x03 and builds the
		/// returned version without asking the chip again.
		/// </summary>
		public async Task<uint> EnterBootloader(uint? version = null)
		{
			if (version == null)
			{
				version = await GetVersion();
			}

			if (IsBootloader(version.Value))
			{
				return version.Value;
			}

			Transfer transfer = new Transfer();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Write(Prepend(Cmds.SYSTEM_REBOOT, new byte[] { 0x03 }));
			transfer.CsHigh();
			transfer.WaitBusyLow();

			await mPort.DoTransfer(new Transfer[] { transfer });

			// Keeps the top byte, sets bits 16 to 23 to 0xDF and clears the low 16 bits, so
			// 0x12013456 becomes 0x12DF0000, which IsBootloader accepts when it is passed on to
			// Erase.
			return (version.Value & 0xFF000000) | 0x00DF0000;
		}

		public async Task Erase(uint? version = null)
		{
			if (version == null)
			{
				version = await GetVersion();
			}

			// Erasing is refused unless the version has the bootloader byte; a version passed in
			// is used as given, without rereading the chip.
			if (!IsBootloader(version.Value))
			{
				throw new Exception("LR1110 erase attempt outside of bootloader!");
			}

			Transfer transfer = new Transfer();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Write(Prepend(Cmds.BL_ERASE_FLASH, null));
			transfer.CsHigh();
			transfer.WaitBusyLow();
			// Allows 10000 ms for this script rather than the 1000 ms default in Transfer.
			transfer.TimeoutMs = 10000;

			await mPort.DoTransfer(new Transfer[] { transfer });
		}

		/// <summary>
		/// Frames one slice of at most 256 bytes as BL_WRITE_FLASH_ENCRYPTED: two opcode bytes,
		/// then the byte offset as four bytes with the most significant first, then the data. The
		/// image is 245280 bytes, so the last slice starts at 245248 and holds only 32 bytes.
		/// </summary>
		private byte[] FlashChunk(byte[] blob, int offset)
		{
			int len = Math.Min(blob.Length - offset, 256);
			byte[] bytes = new byte[6 + len];
			bytes[0] = (byte)((uint)Cmds.BL_WRITE_FLASH_ENCRYPTED >> 8);
			bytes[1] = (byte)((uint)Cmds.BL_WRITE_FLASH_ENCRYPTED & 0xFF);
			bytes[2] = (byte)(offset >> 24);
			bytes[3] = (byte)(offset >> 16);
			bytes[4] = (byte)(offset >> 8);
			bytes[5] = (byte)offset;
			Array.Copy(blob, offset, bytes, 6, len);
			return bytes;
		}

		public Task Program(
			byte[] blob,
			IProgress<Tuple<uint,uint>> progress = null)
		{
			if (blob == null || blob.Length != 245280)
				throw new ArgumentException("Invalid LR1110 firmware!");

			int transferSize = mPort.GetMaxTransferSize();

			//Header
			Transfer header = new Transfer();
			// This script is only measured, for overheadSize: a full chunk costs WaitBusyLow,
			// CsLow, a Write of 3 + 262 bytes, CsHigh and WaitBusyLow, 269 bytes in all.
			header.WaitBusyLow();
			header.CsLow();
			header.Write(FlashChunk(blob, 0));
			header.CsHigh();
			header.WaitBusyLow();

			int overheadSize = header.GetCommandBytes().Length;
			int totalChunks = blob.Length / 256 + ((blob.Length % 256) == 0 ? 0 : 1);
			// GetMaxTransferSize must be at least 269, or chunksPerTransfer is zero and the
			// division below throws. With 4096 it is 15, so the 959 chunks need 63 full transfers
			// plus one for the last 14, giving 64.
			int chunksPerTransfer = transferSize / overheadSize;

			int totalTransfers = totalChunks / chunksPerTransfer + ((totalChunks % chunksPerTransfer) == 0 ? 0 : 1);
			int chunkIndex = 0;
			Transfer[] transfers = new Transfer[totalTransfers];

			for (int i = 0; i < totalTransfers; ++i)
			{
				Transfer transfer = new Transfer();

				for (int chunksThisTransfer = 0; chunksThisTransfer < chunksPerTransfer && chunkIndex < totalChunks; ++chunksThisTransfer, ++chunkIndex)
				{
					// Only the very first chunk of the image waits for busy beforehand; every
					// chunk then waits after itself, so the next one always starts with busy low.
					if (chunkIndex == 0)
						transfer.WaitBusyLow();
					transfer.CsLow();
					transfer.Write(FlashChunk(blob, chunkIndex * 256));
					transfer.CsHigh();
					transfer.WaitBusyLow();
				}

				// Allows 20 ms per chunk slot plus 1000 ms, which is 1300 ms for 15 chunks, even
				// in a last transfer that holds fewer chunks.
				transfer.TimeoutMs = 1000 + 20 * chunksPerTransfer;  //50Hz

				transfers[i] = transfer;
			}

			// Every transfer goes to the port in one call, and progress is passed straight
			// through.
			return mPort.DoTransfer(transfers, progress);
		}

		public async Task ExitBootloader(uint? version = null)
		{
			if (version == null)
			{
				version = await GetVersion();
			}

			// Does nothing unless the version has the bootloader byte; otherwise it sends
			// BL_REBOOT with argument 0x00.
			if (!IsBootloader(version.Value))
			{
				return;
			}

			Transfer transfer = new Transfer();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Write(Prepend(Cmds.BL_REBOOT, new byte[1] { 0x00 }));
			transfer.CsHigh();
			transfer.WaitBusyLow();

			await mPort.DoTransfer(new Transfer[] { transfer });
		}

		/// <summary>
		/// Asks GNSS_ALMANAC_READ for the almanac's location: reply byte 0 is skipped, bytes 1 to 4
		/// give the address and bytes 5 and 6 the length, most significant first. Only a length of
		/// 2580 + 5 * 48 = 2820 is accepted, and any other length returns null.
		/// </summary>
		public async Task<byte[]> ReadDeviceAlmanac()
		{
			Transfer transfer = new Transfer();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Write(Prepend(Cmds.GNSS_ALMANAC_READ, null));
			transfer.CsHigh();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Read(7);
			transfer.CsHigh();
			transfer.WaitBusyLow();

			byte[][] rxBytes = await mPort.DoTransfer(new Transfer[] { transfer });
			uint addr = (uint)rxBytes[0][1] << 24 | (uint)rxBytes[0][2] << 16 | (uint)rxBytes[0][3] << 8 | rxBytes[0][4];
			uint length = (uint)rxBytes[0][5] << 8 | rxBytes[0][6];
			if (length != 2580 + 5 * 48)
			{
				return null;
			}

			transfer = new Transfer();
			// Reads the 2820 bytes as 12 blocks of 235 using raw REGMEM_READ_MEM8 frames (0x01,
			// 0x08, the address most significant first, then the count); each read returns 236
			// bytes, of which the first is dropped.
			for (uint i = 0; i < 12; ++i)
			{
				uint blockAddr = addr + i * 235;
				transfer.CsLow();
				transfer.Write(new byte[] { 0x01, 0x08, (byte)(blockAddr >> 24), (byte)(blockAddr >> 16), (byte)(blockAddr >> 8), (byte)blockAddr, 235 });
				transfer.CsHigh();
				transfer.WaitBusyLow();
				transfer.CsLow();
				transfer.Read(236);
				transfer.CsHigh();
				transfer.WaitBusyLow();
			}

			rxBytes = await mPort.DoTransfer(new Transfer[] { transfer });
			byte[] almanac = new byte[2820];
			// All 12 replies arrive in one array, so block i's data starts at i * 236 + 1 and
			// lands at i * 235; block 11 fills bytes 2585 to 2819.
			for (uint i = 0; i < 12; ++i)
			{
				Array.Copy(rxBytes[0], i * 236 + 1, almanac, i * 235, 235);
			}

			return almanac;
		}

		public async Task<uint?> ReadDeviceAlmanacCRC()
		{
			Transfer transfer = new Transfer();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Write(Prepend(Cmds.GNSS_ALMANAC_READ, null));
			transfer.CsHigh();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Read(7);
			transfer.CsHigh();
			transfer.WaitBusyLow();

			byte[][] rxBytes = await mPort.DoTransfer(new Transfer[] { transfer });
			uint addr = (uint)rxBytes[0][1] << 24 | (uint)rxBytes[0][2] << 16 | (uint)rxBytes[0][3] << 8 | rxBytes[0][4];
			uint length = (uint)rxBytes[0][5] << 8 | rxBytes[0][6];
			if (length != 2580 + 5 * 48)
			{
				return null;
			}
			// 2816 is 128 records of 22 bytes, so these are the last four of the 2820 bytes, the
			// same ones IsAlmanacEqual compares with server bytes 3 to 6.
			uint crcAddr = addr + 2816;

			transfer = new Transfer();
			transfer.CsLow();
			transfer.Write(new byte[] { 0x01, 0x08, (byte)(crcAddr >> 24), (byte)(crcAddr >> 16), (byte)(crcAddr >> 8), (byte)crcAddr, 4 });
			transfer.CsHigh();
			transfer.WaitBusyLow();
			transfer.CsLow();
			transfer.Read(5);
			transfer.CsHigh();
			transfer.WaitBusyLow();

			rxBytes = await mPort.DoTransfer(new Transfer[] { transfer });

			// These four bytes are assembled least significant first, unlike the address and
			// length above.
			return (uint)rxBytes[0][1] | (uint)rxBytes[0][2] << 8 | (uint)rxBytes[0][3] << 16 | (uint)rxBytes[0][4] << 24;
		}

		/// <summary>
		/// Two nulls match and a single null does not; a device almanac that isn't 2820 bytes, or a
		/// server almanac that isn't 2580 bytes starting with 0x80, throws instead of returning
		/// false.
		/// </summary>
		public static bool IsAlmanacEqual(byte[] deviceAlmanac, byte[] serverAlmanac)
		{
			if (deviceAlmanac == null && serverAlmanac == null)
			{
				return true;
			}

			if (deviceAlmanac == null || serverAlmanac == null)
			{
				return false;
			}

			if (deviceAlmanac.Length != 2820)
			{
				throw new ArgumentException("Unknown device almanac format!");
			}
			if (serverAlmanac.Length != 2580 || serverAlmanac[0] != 0x80)
			{
				throw new ArgumentException("Unknown server almanac format!");
			}

			//Header includes GPS time, not necessarily representative of the almanac itself
			const uint cmacIndex = 128 * 22;
			// Server bytes 3 to 6 must equal the four device bytes that follow the 128 records.
			if (serverAlmanac[3] != deviceAlmanac[cmacIndex + 0] || serverAlmanac[4] != deviceAlmanac[cmacIndex + 1] || serverAlmanac[5] != deviceAlmanac[cmacIndex + 2] || serverAlmanac[6] != deviceAlmanac[cmacIndex + 3])
			{
				return false;
			}

			// Server records are 20 bytes each, after 20 leading bytes; device records are 22
			// bytes each from offset 0, with two extra bytes after the ID. For satellite 1, server
			// byte 40 meets device byte 22 and server byte 41 meets device byte 25; the last
			// server record ends at byte 2579.
			for (uint i = 0; i < 128; ++i)
			{
				//Compare sat IDs, these are not stored contiguously
				if (serverAlmanac[20 * (1 + i) + 0] != deviceAlmanac[22 * i + 0])
				{
					return false;
				}

				//Compare sat almanacs while accounting for offset skipping them
				for (uint j = 1; j < 20; ++j)
				{
					if (serverAlmanac[20 * (1 + i) + j] != deviceAlmanac[22 * i + 2 + j])
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Handles nulls like IsAlmanacEqual; the server CRC is bytes 3 to 6, least significant
		/// first, the same order ReadDeviceAlmanacCRC uses.
		/// </summary>
		public static bool IsAlmanacCRCEqual(uint? deviceAlmanacCRC, byte[] serverAlmanac)
		{
			if (deviceAlmanacCRC == null && serverAlmanac == null)
			{
				return true;
			}

			if (deviceAlmanacCRC == null || serverAlmanac == null)
			{
				return false;
			}

			if (serverAlmanac.Length != 2580 || serverAlmanac[0] != 0x80)
			{
				throw new ArgumentException("Unknown server almanac format!");
			}

			uint serverCRC = (uint)serverAlmanac[3] | (uint)serverAlmanac[4] << 8 | (uint)serverAlmanac[5] << 16 | (uint)serverAlmanac[6] << 24;
			return deviceAlmanacCRC == serverCRC;
		}

		public Task WriteServerAlmanac(byte[] serverAlmanac)
		{
			if (serverAlmanac.Length != 2580 || serverAlmanac[0] != 0x80)
			{
				throw new ArgumentException("Unknown server almanac format!");
			}

			Transfer transfer = new Transfer();
			transfer.WaitBusyLow();

			const int maxChunklen = 500;
			// Sends the 2580 bytes as five 500-byte GNSS_ALMANAC_FULL_UPDATE frames and one
			// 80-byte frame, all in one Transfer, waiting for busy to fall after each.
			for (int offset = 0; offset < serverAlmanac.Length;)
			{
				int remaining = serverAlmanac.Length - offset;
				int len = Math.Min(maxChunklen, remaining);
				byte[] cmd = Prepend(Cmds.GNSS_ALMANAC_FULL_UPDATE, serverAlmanac, offset, len);
				offset += len;

				transfer.CsLow();
				transfer.Write(cmd);
				transfer.CsHigh();
				transfer.WaitBusyLow();
			}

			return mPort.DoTransfer(new Transfer[] { transfer });
		}

		/// <summary>
		/// Several names share a value, so BL_GET_STATUS equals SYSTEM_GET_STATUS and
		/// BL_GET_VERSION equals SYSTEM_GET_VERSION; Prepend and FlashChunk send the high byte
		/// first.
		/// </summary>
		private enum Cmds
		{ //Note that these shift before transmission
			REGMEM_NO_OP = 0x0000,
			REGMEM_WRITE_AUXREG32_MASK = 0x0102,
			REGMEM_WRITE_AUXREG32 = 0x0103,
			REGMEM_READ_AUXREG32 = 0x0104,
			REGMEM_WRITE_REGMEM32 = 0x0105,
			REGMEM_READ_REGMEM32 = 0x0106,
			REGMEM_WRITE_MEM8 = 0x0107,
			REGMEM_READ_MEM8 = 0x0108,
			REGMEM_WRITE_BUFFER8 = 0x0109,
			REGMEM_READ_BUFFER8 = 0x010A,
			REGMEM_CLEAR_RXBUFFER = 0x010B,
			REGMEM_WRITE_REGMEM32_MASK = 0x010C,
			SYSTEM_GET_STATUS = 0x0100,
			SYSTEM_GET_VERSION = 0x0101,
			SYSTEM_GET_ERRORS = 0x010D,
			SYSTEM_CLEAR_ERRORS = 0x010E,
			SYSTEM_CALIBRATE = 0x010F,
			SYSTEM_SET_REGMODE = 0x0110,
			SYSTEM_CALIBRATE_IMAGE = 0x0111,
			SYSTEM_SET_DIO_AS_RF_SWITCH = 0x0112,
			SYSTEM_SET_DIOIRQPARAMS = 0x0113,
			SYSTEM_CLEAR_IRQ = 0x0114,
			SYSTEM_CONFIG_LFCLK = 0x0116,
			SYSTEM_SET_TCXO_MODE = 0x0117,
			SYSTEM_REBOOT = 0x0118,
			SYSTEM_GET_VBAT = 0x0119,
			SYSTEM_GET_TEMP = 0x011A,
			SYSTEM_SET_SLEEP = 0x011B,
			SYSTEM_SET_STANDBY = 0x011C,
			SYSTEM_SET_FS = 0x011D,
			SYSTEM_GET_RANDOM = 0x0120,
			SYSTEM_ERASE_INFOPAGE = 0x0121,
			SYSTEM_WRITE_INFOPAGE = 0x0122,
			SYSTEM_READ_INFOPAGE = 0x0123,
			SYSTEM_READ_UID = 0x0125,
			SYSTEM_READ_JOIN_EUI = 0x0126,
			SYSTEM_READ_PIN = 0x0127,
			SYSTEM_ENABLE_SPI_CRC = 0x0128,
			SYSTEM_DRIVE_DIO_IN_SLEEP_MODE = 0x012A,
			RADIO_RESET_STATS = 0x0200,
			RADIO_GET_STATS = 0x0201,
			RADIO_GET_PACKETTYPE = 0x0202,
			RADIO_GET_RXBUFFER_STATUS = 0x0203,
			RADIO_GET_PACKET_STATUS = 0x0204,
			RADIO_GET_RSSI_INST = 0x0205,
			RADIO_SET_GFSK_SYNC_WORD = 0x0206,
			RADIO_SET_LORA_NETWORK = 0x0208,
			RADIO_SET_RX = 0x0209,
			RADIO_SET_TX = 0x020A,
			RADIO_SET_RF_FREQUENCY = 0x020B,
			RADIO_AUTOTXRX = 0x020C,
			RADIO_SET_CAD_PARAMS = 0x020D,
			RADIO_SET_PACKET_TYPE = 0x020E,
			RADIO_SET_MODULATION_PARAM = 0x020F,
			RADIO_SET_PACKET_PARAM = 0x0210,
			RADIO_SET_TX_PARAMS = 0x0211,
			RADIO_SET_PACKETADRS = 0x0212,
			RADIO_SET_RX_TX_FALLBACK_MODE = 0x0213,
			RADIO_SET_RX_DUTYCYCLE = 0x0214,
			RADIO_SET_PACONFIG = 0x0215,
			RADIO_STOP_TIMEOUT_ON_PREAMBLE = 0x0217,
			RADIO_SET_CAD = 0x0218,
			RADIO_SET_TX_CW = 0x0219,
			RADIO_SET_TX_INFINITE_PREAMBLE = 0x021A,
			RADIO_SET_LORA_SYNC_TIMEOUT = 0x021B,
			RADIO_SET_GFSK_CRC_PARAMS = 0x0224,
			RADIO_SET_GFSK_WHITENING_PARAMS = 0x0225,
			RADIO_SET_RX_BOOSTED = 0x0227,
			RADIO_SET_LORA_SYNC_WORD = 0x022B,
			RADIO_LR_FHSS_BUILD_FRAME = 0x022C,
			RADIO_LR_FHSS_SET_SYNC_WORD = 0x022D,
			RADIO_GET_LORA_RX_INFO = 0x0230,
			WIFI_SCAN = 0x0300,
			WIFI_SCAN_TIME_LIMIT = 0x0301,
			WIFI_SEARCH_COUNTRY_CODE = 0x0302,
			WIFI_COUNTRY_CODE_TIME_LIMIT = 0x0303,
			WIFI_CONFIGURE_HARDWARE_DEBARKER = 0x0304,
			WIFI_GET_RESULT_SIZE = 0x0305,
			WIFI_READ_RESULT = 0x0306,
			WIFI_RESET_CUMUL_TIMING = 0x0307,
			WIFI_READ_CUMUL_TIMING = 0x0308,
			WIFI_GET_SIZE_COUNTRY_RESULT = 0x0309,
			WIFI_READ_COUNTRY_CODE = 0x030A,
			WIFI_CONFIGURE_TIMESTAMP_AP_PHONE = 0x030B,
			WIFI_GET_VERSION = 0x0320,
			GNSS_SET_CONSTELLATION = 0x0400,
			GNSS_READ_CONSTELLATION = 0x0401,
			GNSS_SET_ALMANAC_UPDATE = 0x0402,
			GNSS_READ_ALMANAC_UPDATE = 0x0403,
			GNSS_READ_FW_VERSION = 0x0406,
			GNSS_READ_SUPPORTED_CONSTELLATION = 0x0407,
			GNSS_SET_SCAN_MODE = 0x0408,
			GNSS_SCAN_AUTONOMOUS = 0x0409,
			GNSS_SCAN_ASSISTED = 0x040A,
			GNSS_SCAN_CONTINUOUS = 0x040B,
			GNSS_SCAN_GET_RES_SIZE = 0x040C,
			GNSS_SCAN_READ_RES = 0x040D,
			GNSS_ALMANAC_FULL_UPDATE = 0x040E,
			GNSS_ALMANAC_READ = 0x040F,
			GNSS_SET_ASSISTANCE_POSITION = 0x0410,
			GNSS_READ_ASSISTANCE_POSITION = 0x0411,
			GNSS_SET_XTAL_ERROR = 0x0412,
			GNSS_READ_XTAL_ERROR = 0x0413,
			GNSS_PUSH_SOLVER_MSG = 0x0414,
			GNSS_PUSH_DM_MSG = 0x0415,
			GNSS_GET_CONTEXT_STATUS = 0x0416,
			GNSS_GET_NB_SATELLITES = 0x0417,
			GNSS_GET_SATELLITES = 0x0418,
			GNSS_GET_TIMINGS = 0x0419,
			CRYPTO_SELECT = 0x0500,
			CRYPTO_SET_KEY = 0x0502,
			CRYPTO_DERIVE_AND_STORE_KEY = 0x0503,
			CRYPTO_PROCESS_JOIN_ACCEPT = 0x0504,
			CRYPTO_COMPUTE_AES_CMAC = 0x0505,
			CRYPTO_VERIFY_AES_CMAC = 0x0506,
			CRYPTO_ENCRYPT_AES_01 = 0x0507,
			CRYPTO_ENCRYPT_AES = 0x0508,
			CRYPTO_DECRYPT_AES = 0x0509,
			CRYPTO_STORE_TO_FLASH = 0x050A,
			CRYPTO_RESTORE_FROM_FLASH = 0x050B,
			CRYPTO_SET_PARAMETER = 0x050d,
			CRYPTO_GET_PARAMETER = 0x050e,
			BL_GET_STATUS = 0x0100,
			BL_GET_VERSION = 0x0101,
			BL_ERASE_FLASH = 0x8000,
			BL_ERASE_PAGE = 0x8001,
			BL_WRITE_FLASH = 0x8002,
			BL_WRITE_FLASH_ENCRYPTED = 0x8003,
			BL_GET_HASH = 0x8004,
			BL_REBOOT = 0x8005,
			BL_GET_PIN = 0x800B,
			BL_READ_CHIP_EUI = 0x800C,
			BL_READ_JOIN_EUI = 0x800D
		}
	}
}
