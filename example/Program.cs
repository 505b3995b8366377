/*
 * Chooses a probe driver from the first argument, lists that driver's connected probe serials,
 * then opens two Connections over the same adapter. The first, with the generic Auto target, only
 * identifies the board and prints its product id and revision. It is detached before the second
 * attaches with that board as its target. The second starts the helper and prints the board's
 * serial, versions and debug flags, plus the SIM identity where the board supports it. It then
 * stops the helper before detaching.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OpenOCD;
using OpenOCD.Adapters;
using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.Targets;
using OpenOCD.Targets.Generic;

namespace Example
{
    /// <summary>
    /// Identifies the board behind a probe and prints what its helper reads from it.
    /// Usage: example jlink|ulink|dmlink [probe serial]
    /// </summary>
    static class Program
    {
        static async Task<int> Main(string[] args)
        {
            // With no second argument the serial is empty, which ULinkAdapter takes as matching
            // any ULink probe.
            string serial = args.Length > 1 ? args[1] : "";
            IAdapter adapter;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "jlink": adapter = new JLinkAdapter(serial); break;
                case "ulink": adapter = new ULinkAdapter(serial); break;
                case "dmlink": adapter = new DMLinkAdapter(serial); break;
                // An unknown or missing driver name returns 2 before any probe is queried.
                default:
                    Console.Error.WriteLine("Usage: example jlink|ulink|dmlink [probe serial]");
                    return 2;
            }

            try
            {
                string[] ids = await adapter.GetAllConnectedIds();
                Console.WriteLine($"{adapter.AdapterName} probes: {String.Join(", ", ids)}");

                IDMTarget board;
                using (Connection auto = new Connection(adapter, new Auto()))
                {
                    Auto probe = (Auto)auto.Target;
                    if (!await auto.TryConnectTarget())
                    {
                        throw new Exception("No known board found");
                    }
                    // Kept past this block: the second Connection attaches with this board in
                    // place of Auto.
                    board = probe.GetActualTarget();
                    byte[] idRev = await board.GetProductHwRev(auto);
                    // Both bytes print in decimal, so a product id of 0x4D shows as 77.
                    Console.WriteLine($"Board: {board.TargetName}, product id {idRev[0]}, revision {idRev[1]}");
                    await auto.DetachAndShutdown();
                }

                using (Connection conX = new Connection(adapter, board))
                {
                    if (!await conX.TryConnectTarget())
                    {
                        throw new Exception($"{board.TargetName} did not attach");
                    }
                    await board.ConnectSprite(conX);

                    SerialPinKey spk = await board.GetSerialPinKey();
                    Console.WriteLine(spk == null ? "Serial: none" : $"Serial: {spk.Serial}, PIN: {spk.Pin}");
                    Console.WriteLine($"Flash version: {await board.GetFlashVersion()}");
                    Console.WriteLine($"Firmware version: {await VersionOf(board.GetFirmware())}");
                    Console.WriteLine($"Admin parameters version: {await VersionOf(board.GetAdminParams())}");
                    Console.WriteLine($"System parameters version: {await VersionOf(board.GetSystemParams())}");
                    ISlot debugFlags = board.GetDebugFlags();
                    try
                    {
                        // A board without debug flags prints none; otherwise the bytes print
                        // dash-separated, so {0x01, 0xAB} shows as 01-AB.
                        byte[] flags = debugFlags == null ? null : await debugFlags.Read();
                        Console.WriteLine($"Debug flags: {(flags == null ? "none" : BitConverter.ToString(flags))}");
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Some boards can read their debug flags only in a 32-bit process.
                        Console.WriteLine("Debug flags: unreadable: " + ex.Message);
                    }
                    if (board is ISIMTestable simBoard)
                    {
                        SimInfo sim = await simBoard.GetSimInfo();
                        Console.WriteLine($"SIM: ICCID {sim.sIccid}, IMEI {sim.iImei}, IMSI {sim.iImsi}");
                    }

                    await board.DisconnectSprite(conX);
                    await conX.DetachAndShutdown();
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Any other failure in either connection, including the attach errors thrown
                // above, ends with exit code 1; the using blocks still dispose their connections.
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// A missing slot or a slot with no version gives none; otherwise the version prints in
        /// upper-case hex without padding, so 6699 shows as 0x1A2B.
        /// </summary>
        static async Task<string> VersionOf(ISlot slot)
        {
            uint? version = slot == null ? null : await slot.GetVersion();
            return version == null ? "none" : $"0x{version:X}";
        }
    }
}
