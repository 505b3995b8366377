/*
 * Describes one EFM32-based model by starting a JtagSprite over a Connection and reaching its
 * serial flash only through that sprite. ConnectSprite must run first: it sets mJtagSprite and
 * reads the flash version into mFlashVersion, and every slot accessor reads that shared state.
 * Each accessor builds a slot over a fixed address range, and the params, data and debug-flag
 * slots are gated on the stored version. FormatSerialFlash erases the chip and stamps version 2,
 * and DisconnectSprite drops the sprite and halts the core.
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
	public class Oyster2 : EFM32, IDMTarget
	{
		// NOTE: Flash Versions
		protected const ushort mHighestFlashVersion = 2;

		// NOTE: IDMTarget Variables
		protected ushort? mFlashVersion = null;
		/// <summary>
		/// Set by ConnectSprite and cleared by DisconnectSprite; every slot accessor and GetModem
		/// hand out this instance.
		/// </summary>
		protected JtagSprite mJtagSprite = null;

		// NOTE: Oyster2 Specific
		public override string TargetName { get { return "Oyster 2"; } }
		public override Task<bool> TargetProbe( Connection conX, int timeout = 4000 )
		{ return this.BootTargetProbe( conX, timeout ); }

		// NOTE: IDMTarget Properties
		public byte ProductId { get { return 0x4D; } }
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
			await mJtagSprite.ConnectAndRun( 4000 );
			// The version is read last because GetFlashVersion reads through the sprite, so the
			// sprite must already be running.
			mFlashVersion = await GetFlashVersion();
		} // ConnectSprite()

		// NOTE: IDMTarget Specific
		public async Task FormatSerialFlash()
		{
			await mJtagSprite.EraseChip( 0 );
			// After the erase, version 2 is written so that the gated slot accessors accept the
			// blank flash at once.
			await DMTargetExtentions.SetGenericFlashVersion( mJtagSprite, 0, mHighestFlashVersion );
			// The version is read back from flash rather than set from the constant, so
			// mFlashVersion reflects what the flash holds.
			mFlashVersion = await GetFlashVersion();
		} // FormatSerialFlash()

		// NOTE: IDMTarget Functions
		public Task<SerialPinKey> GetSerialPinKey()
		{ return DMTargetExtentions.GetGenericSerialPinKey( mJtagSprite ); }
		public Task<ushort?> GetFlashVersion()
		{ return DMTargetExtentions.GetGenericFlashVersion( mJtagSprite, 0 ); }
        public ISlot GetProgFlashFirmware() // NOTE: Not for Oyster 2
		{ return null; }
        public ISlot GetFirmware()
			=> new Firmware(
				new Blob( mJtagSprite, 0x00007000, 0x00020000 ),
				FirmwareVersionOffset - FirmwareImageOffset,
				null, null );
        public ISlot GetAdminParams()
        {
			// A null version (not connected, or unreadable) or anything above 2 throws, e.g. a
			// read of 3 gives IOException.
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
				new DataRecord( mJtagSprite, 0x000d3000, 0x002ee000, 64 ) );
        } // GetDataSlot()
        public ISlot GetDebugFlags()
        {
			// Unlike the other gated accessors, a missing version yields no slot instead of an
			// exception; only a too-high version throws.
			if( mFlashVersion == null )
				return null;
			if( mFlashVersion > mHighestFlashVersion )
				throw new IOException( "Can't access Debug Flags for unknown flash version" );
			return new DebugFlags(
				new State( mJtagSprite, 0x00087000, 0x00004000, 32 ),
				1,
				new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 } );
        } // GetDebugFlags()

        // NOTE: IDMTarget Access Functions
        public IModem GetModem()
		{ return mJtagSprite; }

        // NOTE: Clean-up
		public async Task DisconnectSprite( Connection conX )
		{
			mJtagSprite = null;
			// The sprite is dropped before the halt, so the slot accessors can no longer reach the
			// flash once this call has started.
			await conX.Halt( 4000 ); // NOTE: To Guarantee no Resets or be in Debug Mode
        } // DisconnectSprite()

    } // class Oyster2
} // namespace OpenOCD.Targets.DM
