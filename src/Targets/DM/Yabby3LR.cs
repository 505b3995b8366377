/*
 * Describes the Yabby3 LR device on the STM32L08 target. Its parameters live in on-chip EEPROM and
 * its firmware is read from programmed flash, both through a JtagSprite. ConnectSprite creates the
 * sprite and caches the EEPROM layout version, which GetAdminParams and GetSystemParams require to
 * be 0. Formatting is refused, and the data, debug-flag and modem accessors return null.
 * DisconnectSprite clears the sprite and halts the core.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using OpenOCD.NVM;
using OpenOCD.NVM.Slots;
using OpenOCD.NVM.Partitions;
using OpenOCD.Modem;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class Yabby3LR : STM32L08, IDMTarget, IRTTTarget
    {
        // The EEPROM layout version.
        protected const UInt16 mHighestEEPROMVersion = 0x00;
        /// <summary>
        /// Stored by ConnectSprite through GetFlashVersion, which forwards to GetEEPROMVersion;
        /// null until then or when no version is read.
        /// </summary>
        protected UInt16? mEEPROMVersion = null;  // updated by ConnectSprite().
        protected JtagSprite mJtagSprite = null;

        // Target Constants - DM mandatory
        public override String TargetName { get { return "Yabby3 LR"; } }
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) { return this.BootTargetProbe(conX, timeout); }
        public byte ProductId { get { return 0x67; } }
        public byte[] HardwareRevs { get { return new byte[] { 0x01 }; } }
        public UInt32 BootVersionOffset { get { return 0x0000FFC; } }
        public UInt32 FirmwareImageOffset { get { return 0x0001000; } }
        public UInt32 FirmwareVersionOffset { get { return 0x0002000; } }
        public UInt32? JtagSpriteOffset { get { return 0x20001000; } }

        // IRTTTarget - mandatory
        public UInt32 RTTSearchStartAddr { get { return 0x20000000; } }
        public UInt32 RTTLocationPointer { get { return 0x00001FFC; } }

        public Boolean JtagIs1V8 { get { return false; } }

        // sprite
        public async Task ConnectSprite(Connection conX)
        {
            // Created first because the EEPROM version read and every slot accessor go through
            // this field.
            mJtagSprite = new JtagSprite(conX);

            // Load and start the sprite.
            await mJtagSprite.ConnectAndRun();

            // Get the EEPROM version.
            mEEPROMVersion = await this.GetFlashVersion();
        }

        // Formatting is not available on this target.
        public Task FormatSerialFlash()
        {
            // This method is not async, so the exception is thrown by the call itself rather than
            // carried in a returned task.
            throw new NotSupportedException("Formatting the serial flash is not supported on this target.");
        }

        // Serial pin key.
        public Task<SerialPinKey> GetSerialPinKey()
        {
            // The key is read 8 bytes past the EEPROM version location: 0x08080000 + 8 =
            // 0x08080008.
            return DMTargetExtentions.GetSTMLoRaSerialPinKey(mJtagSprite, 0x08080008u);
        }

        // Slot accessors
        public Task<UInt16?> GetEEPROMVersion()
        {
            // The version is read from the start of the EEPROM area at 0x08080000.
            return DMTargetExtentions.GetSTMFlashVersion(mJtagSprite, 0x08080000u);
        }

        /// <summary>
        /// Common implementation.
        /// </summary>
        public Task<UInt16?> GetFlashVersion()
        {
            // Lets the common GetFlashVersion name return the EEPROM version, which is the value
            // ConnectSprite caches.
            return GetEEPROMVersion();
        }

        // Programmed flash
        public ISlot GetProgFlashFirmware()
        {
            // The image is read from programmed flash at 0x08000000 with version offset 0x2000 −
            // 0x1000 = 0x1000, and FirmwareImageOffset itself is also handed to the STMFlash
            // partition.
            return new Firmware(new STMFlash(mJtagSprite, 0x08000000u, 0x00030000, FirmwareImageOffset), FirmwareVersionOffset - FirmwareImageOffset, null, null);
        }

        public ISlot GetFirmware()
        {
            // Both accessors build a new slot over the same flash region, with no version gate.
            return this.GetProgFlashFirmware();
        }

        public ISlot GetAdminParams()
        {
            // Only EEPROM layout 0 passes; a null or higher version throws before any EEPROM
            // address is used.
            if (!mEEPROMVersion.HasValue || mEEPROMVersion > mHighestEEPROMVersion) { throw new IOException("Can't access AdminParams for unknown EEPROM version"); }
            else
            {
                // Each second address is the first plus the size, 0x08080038 + 0x44 = 0x0808007C,
                // so the two sections sit back to back.
                return new FlexiParam(new STMSafeSection(mJtagSprite, 0x08080038u, 0x0808007Cu, 0x44));
            }
        }

        public ISlot GetSystemParams()
        {
            if (!mEEPROMVersion.HasValue || mEEPROMVersion > mHighestEEPROMVersion) { throw new IOException("Can't access SystemParams for unknown EEPROM version"); }
            else
            {
                // These sections start where the admin pair ends (0x0808007C + 0x44 = 0x080800C0),
                // and 0x080800C0 + 0x1A0 = 0x08080260 gives the second start.
                return new FlexiParam(new STMSafeSection(mJtagSprite, 0x080800C0u, 0x08080260u, 0x1A0));
            }
        }

        public ISlot GetDataSlot()
        {
            return null;
        }

        public ISlot GetDebugFlags()
        {
            return null;
        }

        public IModem GetModem()
        {
            return null;
        }

        // disconnect
        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared before halting, so a failing Halt still leaves no sprite for later
            // accessors.
            mJtagSprite = null;
            // Halt the target.
            await conX.Halt();
        }
    }
}
