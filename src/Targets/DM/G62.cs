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
	/// Same flow as the EFM32 models but on an LPC11 part, with a RAM sprite address and flash map
	/// of its own.
	/// </summary>
	public class G62 : LPC11, IDMTarget
	{
		// NOTE: Flash Versions
		protected const ushort mHighestFlashVersion = 1;

		// NOTE: IDMTarget Variables
		protected ushort? mFlashVersion = null;
		protected JtagSprite mJtagSprite = null;

		// NOTE: G62 Specific
		public override string TargetName { get { return "G62"; } }
		/// <summary>
		/// PreReset is the one quirk this model sets; removing it changes how the debugger first
		/// attaches to this part.
		/// </summary>
		public override TargetQuirks Quirks { get; set; } = TargetQuirks.PreReset;
		public override Task<bool> TargetProbe( Connection conX, int timeout = 4000 )
		{ return this.BootTargetProbe( conX, timeout ); }

		// NOTE: IDMTarget Properties
		public byte ProductId { get { return 0x43; } }
		public byte[] HardwareRevs { get { return new byte[] { 1, 2 }; } }
		public uint BootVersionOffset { get { return 0x00000ffc; } }
		public uint FirmwareImageOffset { get { return 0x00001000; } }
		public uint FirmwareVersionOffset { get { return 0x00002000; } }
		/// <summary>
		/// The sprite sits in a different RAM range from the EFM32 models, so this address cannot
		/// be shared between classes.
		/// </summary>
		public uint? JtagSpriteOffset { get { return 0x10001f80; } }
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
			// Order matters: erase, write version 1, then re-read, so mFlashVersion matches the
			// flash and not just the constant.
			await mJtagSprite.EraseChip( 0 );
			await DMTargetExtentions.SetGenericFlashVersion( mJtagSprite, 0, mHighestFlashVersion );
			mFlashVersion = await GetFlashVersion();
		} // FormatSerialFlash()

		// NOTE: IDMTarget Functions
		public Task<SerialPinKey> GetSerialPinKey()
		{ return DMTargetExtentions.GetGenericSerialPinKey( mJtagSprite ); }
		public Task<ushort?> GetFlashVersion()
		{ return DMTargetExtentions.GetGenericFlashVersion( mJtagSprite, 0 ); }
        public ISlot GetProgFlashFirmware() // NOTE: Not for G62
		{ return null; }
        /// <summary>
        /// The blob is 0x40000 long, half the G120 size; the version still sits 0x2000 - 0x1000 =
        /// 0x1000 into the image.
        /// </summary>
        public ISlot GetFirmware()
			=> new Firmware(
				new Blob( mJtagSprite, 0x00007000, 0x00040000 ),
				FirmwareVersionOffset - FirmwareImageOffset,
				null, null );
        public ISlot GetAdminParams()
        {
			// Flash versions up to 1 are known for this model; null or anything higher is refused
			// so no slot is read with the wrong layout.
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
				new DataRecord( mJtagSprite, 0x00137000, 0x002a9000, 64 ) );
        } // GetDataSlot()
        public ISlot GetDebugFlags()
        {
			// A missing version returns null here instead of throwing, so a caller can show "no
			// flags" on unformatted flash.
			if( mFlashVersion == null )
				return null;
			if( mFlashVersion > mHighestFlashVersion )
				throw new IOException( "Can't access Debug Flags for unknown flash version" );
			return new DebugFlags(
				new State( mJtagSprite, 0x000a7000, 0x00004000, 32 ),
				1,
				new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 } );
        } // GetDebugFlags()

        // NOTE: IDMTarget Access Functions
        public IModem GetModem()
		{ return mJtagSprite; }

        // NOTE: Clean-up
		public async Task DisconnectSprite( Connection conX )
		{
			// Cleared before the halt; any slot taken from the old sprite should not be used after
			// this point.
			mJtagSprite = null;
			await conX.Halt( 4000 ); // NOTE: To Guarantee no Resets or be in Debug Mode
        } // DisconnectSprite()

    } // class G62
} // namespace OpenOCD.Targets.DM
