/*
 * Describes one EFM32-based model by starting a JtagSprite over a Connection and reaching its
 * serial flash through that sprite. ConnectSprite sets mJtagSprite and mFlashVersion, which the
 * slot accessors then read, so it has to run first. Here the highest known version is 0, so only
 * version 0 passes the gates. The debug-flag layout differs from the sibling models, and
 * FormatSerialFlash writes version 0 after the erase.
 */
using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Targets.Generic;
using System;
using System.IO;
using System.Threading.Tasks;


namespace OpenOCD.Targets.DM
{
	public class YabbyGps : EFM32, IDMTarget
	{
		// NOTE: Flash Versions
		protected const ushort mHighestFlashVersion = 0;

		// NOTE: IDMTarget Variables
		protected ushort? mFlashVersion = null;
		/// <summary>
		/// Set by ConnectSprite and cleared by DisconnectSprite; every slot accessor and GetModem
		/// use this instance.
		/// </summary>
		protected JtagSprite mJtagSprite = null;

		// NOTE: Yabby GPS Specific
		public override string TargetName { get { return "Yabby GPS"; } }
		public override Task<bool> TargetProbe( Connection conX, int timeout = 4000 )
		{ return this.BootTargetProbe( conX, timeout ); }

		// NOTE: IDMTarget Properties
		public byte ProductId { get { return 0x49; } }
		public byte[] HardwareRevs { get { return new byte[] { 1, 2 }; } }
		public uint BootVersionOffset { get { return 0x00000ffc; } }
		public uint FirmwareImageOffset { get { return 0x00001000; } }
		public uint FirmwareVersionOffset { get { return 0x00002000; } }
		public uint? JtagSpriteOffset { get { return 0x20004000; } }
		public bool JtagIs1V8 { get { return false; } }

		// NOTE: Connection to Ram Sprite
		public async Task ConnectSprite( Connection conX )
		{
			mJtagSprite = new JtagSprite( conX, "Firmwares", null, null, null );
			await mJtagSprite.ConnectAndRun( 4000 );
			mFlashVersion = await GetFlashVersion();
		} // ConnectSprite()

		// NOTE: IDMTarget Specific
		public async Task FormatSerialFlash()
		{
			await mJtagSprite.EraseChip( 0 );
			// Version 0 is stamped after the erase, the only value the gated accessors below
			// accept.
			await DMTargetExtentions.SetGenericFlashVersion( mJtagSprite, 0, mHighestFlashVersion );
			mFlashVersion = await GetFlashVersion();
		} // FormatSerialFlash()

		// NOTE: IDMTarget Functions
		public Task<SerialPinKey> GetSerialPinKey()
		{ return DMTargetExtentions.GetGenericSerialPinKey( mJtagSprite ); }
		public Task<ushort?> GetFlashVersion()
		{ return DMTargetExtentions.GetGenericFlashVersion( mJtagSprite, 0 ); }
        public ISlot GetProgFlashFirmware() // NOTE: Not for Yabby GPS
		{ return null; }
        public ISlot GetFirmware()
			=> new Firmware(
				new Blob( mJtagSprite, 0x00007000, 0x00020000 ),
				FirmwareVersionOffset - FirmwareImageOffset,
				null, null );
        public ISlot GetAdminParams()
        {
			// With a highest version of 0, any stored value of 1 or more throws, as does a null
			// version.
			if( mFlashVersion == null || mFlashVersion > mHighestFlashVersion )
				throw new IOException( "Can't access AdminParams for unknown flash version" );
			return new FlexiParam( new SafeSection( mJtagSprite, 0x00005000, 0x00006000, 0x00001000 ) );
        } // GetAdminParams()
        public ISlot GetSystemParams()
        {
			if( mFlashVersion == null || mFlashVersion > mHighestFlashVersion )
				throw new IOException( "Can't access SystemParams for unknown flash version" );
			return new FlexiParam( new SafeSection( mJtagSprite, 0x00001000, 0x00002000, 0x00001000 ) );
        } // GetSystemParams()
        public ISlot GetDataSlot()
        {
			if( mFlashVersion == null || mFlashVersion > mHighestFlashVersion )
				throw new IOException( "Can't access Data slot for unknown flash version" );
			return new Data(
				new DataRecord( mJtagSprite, 0x000cf000, 0x002ee000, 64 ) );
        } // GetDataSlot()
        public ISlot GetDebugFlags()
        {
			if( mFlashVersion == null )
				return null;
			if( mFlashVersion > mHighestFlashVersion )
				throw new IOException( "Can't access Debug Flags for unknown flash version" );
			// This layout uses 0x00020000, record size 128, 0 as the second argument and a
			// four-byte pattern with no leading 1, where Oyster2 uses 0x4000, 32, 1 and nine
			// bytes; change these together.
			return new DebugFlags(
				new State( mJtagSprite, 0x00067000, 0x00020000, 128 ),
				0,
				new byte[] { 0xAA, 0xAA, 0xAA, 0xAA } );
        } // GetDebugFlags()

        // NOTE: IDMTarget Access Functions
        public IModem GetModem()
		{ return mJtagSprite; }

        // NOTE: Clean-up
		public async Task DisconnectSprite( Connection conX )
		{
			mJtagSprite = null;
			// Halting after the sprite is dropped leaves the core stopped instead of running or
			// resetting.
			await conX.Halt( 4000 ); // NOTE: To Guarantee no Resets or be in Debug Mode
        } // DisconnectSprite()

    } // class YabbyGps
} // namespace OpenOCD.Targets.DM
