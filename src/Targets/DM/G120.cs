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
	/// Describes one tracker model for the bench tool; every slot accessor needs ConnectSprite to
	/// have run first, since they all read through mJtagSprite.
	/// </summary>
	public class G120 : EFM32, IDMTarget
	{
		// NOTE: Flash Versions
		protected const ushort mHighestFlashVersion = 3;

		// NOTE: IDMTarget Variables
		protected ushort? mFlashVersion = null;
		protected JtagSprite mJtagSprite = null;

		// NOTE: G120 Specific
		public override string TargetName { get { return "G120"; } }
		public override Task<bool> TargetProbe( Connection conX, int timeout = 4000 )
		{ return this.BootTargetProbe( conX, timeout ); }

		// NOTE: IDMTarget Properties
		public byte ProductId { get { return 0x4f; } }
		public byte[] HardwareRevs { get { return new byte[] { 1, 2, 3, 4 }; } }
		public uint BootVersionOffset { get { return 0x00000ffc; } }
		public uint FirmwareImageOffset { get { return 0x00001000; } }
		public uint FirmwareVersionOffset { get { return 0x00002000; } }
		public uint? JtagSpriteOffset { get { return 0x20005000; } }
		public bool JtagIs1V8 { get { return false; } }

		// NOTE: Connection to Ram Sprite
		public async Task ConnectSprite( Connection conX )
		{
			// ConnectAndRun must finish before the version read below, because the read goes
			// through this sprite.
			mJtagSprite = new JtagSprite( conX, "Firmwares", null, null, null );
			await mJtagSprite.ConnectAndRun( 4000 );
			mFlashVersion = await GetFlashVersion();
		} // ConnectSprite()

		// NOTE: DM Specific
		public async Task FormatSerialFlash()
		{
			await mJtagSprite.EraseChip( 0 );
			// Erase first, then stamp the newest layout version, then read it back so later slot
			// checks use what the flash really reports.
			await DMTargetExtentions.SetGenericFlashVersion( mJtagSprite, 0, mHighestFlashVersion );
			mFlashVersion = await GetFlashVersion();
		} // FormatSerialFlash()

		// NOTE: IDMTarget Functions
		public Task<SerialPinKey> GetSerialPinKey()
		{ return DMTargetExtentions.GetGenericSerialPinKey( mJtagSprite ); }
		public Task<ushort?> GetFlashVersion()
		{ return DMTargetExtentions.GetGenericFlashVersion( mJtagSprite, 0 ); }
        public ISlot GetProgFlashFirmware() // NOTE: Not for G120
		{ return null; }
        /// <summary>
        /// The version offset is given relative to the image start: 0x2000 - 0x1000 = 0x1000 bytes
        /// into the blob.
        /// </summary>
        public ISlot GetFirmware()
			=> new Firmware(
				new Blob( mJtagSprite, 0x00007000, 0x00080000 ),
				FirmwareVersionOffset - FirmwareImageOffset,
				null, null );
        public ISlot GetAdminParams()
        {
			// A null version means the read failed or flash is unformatted; a version above 3 has
			// an unknown layout, so both are refused instead of guessed.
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
				new DataRecord( mJtagSprite, 0x00219000, 0x001be000, 64 ) );
        } // GetDataSlot()
        public ISlot GetDebugFlags()
        {
			// Unlike the other slots, an unread version yields no debug flags rather than an
			// error, so callers must handle null here.
			if( mFlashVersion == null )
				return null;
			if( mFlashVersion > mHighestFlashVersion )
				throw new IOException( "Can't access Debug Flags for unknown flash version" );
			// Ten-byte default pattern here against nine on most other EFM32 models; keep it in
			// step with the State record size of 32.
			return new DebugFlags(
				new State( mJtagSprite, 0x00169000, 0x00004000, 32 ),
				1,
				new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00, 0x00 } );
        } // GetDebugFlags()

        // NOTE: IDMTarget Access Functions
        public IModem GetModem()
		{ return mJtagSprite; }

        // NOTE: Clean-up
		public async Task DisconnectSprite( Connection conX )
		{
			// The sprite is dropped before halting, so slot accessors called after this will fail
			// until ConnectSprite runs again.
			mJtagSprite = null;
			await conX.Halt( 4000 ); // NOTE: To Guarantee no Resets or be in Debug Mode
        } // DisconnectSprite()

    } // class G120
} // namespace OpenOCD.Targets.DM
