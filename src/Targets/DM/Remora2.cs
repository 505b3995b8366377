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
	/// <summary>
	/// Remora 2 model; only flash versions up to 1 are recognised, and the slot accessors rely
	/// on ConnectSprite having set the sprite and version.
	/// </summary>
	public class Remora2 : EFM32, IDMTarget
	{
		// NOTE: Flash Versions
		protected const ushort mHighestFlashVersion = 1;

		// NOTE: IDMTarget Variables
		protected ushort? mFlashVersion = null;
		protected JtagSprite mJtagSprite = null;

		// NOTE: Remora2 Specific
		public override string TargetName { get { return "Remora 2"; } }
		public override Task<bool> TargetProbe( Connection conX, int timeout = 4000 )
		{ return this.BootTargetProbe( conX, timeout ); }

		// NOTE: IDMTarget Properties
		public byte ProductId { get { return 0x3E; } }
		public byte[] HardwareRevs { get { return new byte[] { 1, 2, 3 }; } }
		public uint BootVersionOffset { get { return 0x00000ffc; } }
		public uint FirmwareImageOffset { get { return 0x00001000; } }
		public uint FirmwareVersionOffset { get { return 0x00002000; } }
		public uint? JtagSpriteOffset { get { return 0x20004000; } }
		public bool JtagIs1V8 { get { return false; } }

		// NOTE: Connection to Ram Sprite
		public async Task ConnectSprite( Connection conX )
		{
			mJtagSprite = new JtagSprite( conX, "Firmwares", null, null, null );
			// Must complete before GetFlashVersion, which talks through the running sprite.
			await mJtagSprite.ConnectAndRun( 4000 );
			mFlashVersion = await GetFlashVersion();
		} // ConnectSprite()

		// NOTE: IDMTarget Specific
		public async Task FormatSerialFlash()
		{
			// The re-read after writing version 1 keeps mFlashVersion tied to the chip, not the
			// constant.
			await mJtagSprite.EraseChip( 0 );
			await DMTargetExtentions.SetGenericFlashVersion( mJtagSprite, 0, mHighestFlashVersion );
			mFlashVersion = await GetFlashVersion();
		} // FormatSerialFlash()

		// NOTE: IDMTarget Functions
		public Task<SerialPinKey> GetSerialPinKey()
		{ return DMTargetExtentions.GetGenericSerialPinKey( mJtagSprite ); }
		public Task<ushort?> GetFlashVersion()
		{ return DMTargetExtentions.GetGenericFlashVersion( mJtagSprite, 0 ); }
        public ISlot GetProgFlashFirmware() // NOTE: Not for Remora 2
		{ return null; }
        /// <summary>
        /// Blob length 0x20000; the version offset inside it is 0x2000 - 0x1000 = 0x1000.
        /// </summary>
        public ISlot GetFirmware()
			=> new Firmware(
				new Blob( mJtagSprite, 0x00007000, 0x00020000 ),
				FirmwareVersionOffset - FirmwareImageOffset,
				null, null );
        public ISlot GetAdminParams()
        {
			// Null or anything above 1 is rejected, so no read or write uses an unverified layout.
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
			// The data starts at 0x113000, past the debug state at 0xc7000 plus 0x4000; keep them
			// apart when editing.
			return new Data(
				new DataRecord( mJtagSprite, 0x00113000, 0x002cb000, 64 ) );
        } // GetDataSlot()
        public ISlot GetDebugFlags()
        {
			// Unknown version gives null here, while the other slots throw in that case.
			if( mFlashVersion == null )
				return null;
			if( mFlashVersion > mHighestFlashVersion )
				throw new IOException( "Can't access Debug Flags for unknown flash version" );
			return new DebugFlags(
				new State( mJtagSprite, 0x000c7000, 0x00004000, 32 ),
				1,
				new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 } );
        } // GetDebugFlags()

        // NOTE: IDMTarget Access Functions
        public IModem GetModem()
		{ return mJtagSprite; }

        // NOTE: Clean-up
		public async Task DisconnectSprite( Connection conX )
		{
			// After this the sprite is gone; reconnect before using any slot.
			mJtagSprite = null;
			await conX.Halt( 4000 ); // NOTE: To Guarantee no Resets or be in Debug Mode
        } // DisconnectSprite()

    } // class Remora2
} // namespace OpenOCD.Targets.DM
