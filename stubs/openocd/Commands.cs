// Part of the openocd stand-in (see Program.cs): OpenOCD's commands, as the library sends them,
// over the Board: configuration, probe (serial check, CMSIS-DAP commands), run control,
// registers, breakpoints, memory, images and internal flash.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace OpenOCDStub
{
    class Ocd
    {
        readonly Board mBoard;
        public readonly Tcl Tcl = new Tcl();
        public bool ShutdownRequested;

        string mDriver = "";
        string mProbe = "";
        readonly Dictionary<string, uint> mSrst = new Dictionary<string, uint> { { "pulse_width", 0 }, { "delay", 0 } };
        string mResetStart;
        bool mRunning;
        bool mResetting;
        bool mSrstAsserted;
        readonly List<uint> mBreakpoints = new List<uint>();

        public Ocd(Board board)
        {
            mBoard = board;
            Dictionary<string, Func<string[], string>> c = Tcl.Commands;
            // Here these accept any arguments and do nothing, whereas OpenOCD's init brings up the
            // adapter and target and reset_config sets up the reset lines.
            c["init"] = c["poll"] = c["reset_config"] = c["transport"] = a => "";
            // Returns its argument unchanged, whereas OpenOCD's find searches the script path and
            // returns the full path of the file found.
            c["find"] = a => a[1];
            c["source"] = a =>
            {
                if (a[1].StartsWith("target/") && a[1].EndsWith(".cfg"))
                {
                    Tcl.Vars["_CHIPNAME"] = Path.GetFileNameWithoutExtension(a[1]);
                }
                return "";
            };
            c["adapter"] = Adapter;
            c["jlink"] = a => Driver("jlink", a);
            c["cmsis-dap"] = a => Driver("cmsis-dap", a);
            Tcl.Lookup = ChipCommand;
            c["shutdown"] = a =>
            {
                ShutdownRequested = true;
                return "";
            };

            c["halt"] = a =>
            {
                mRunning = false;
                mBoard.OnHalted();
                return "";
            };
            c["resume"] = a =>
            {
                if (mRunning)
                {
                    throw new TclError("Error: target not halted");
                }
                Run();
                return "";
            };
            c["reset"] = a =>
            {
                Reset(a.Length > 1 && a[1] == "halt");
                return "";
            };
            c["wait_halt"] = a =>
            {
                if (mRunning)
                {
                    Thread.Sleep(a.Length > 1 ? (int)Bench.Number(a[1]) : 5000);
                    throw new TclError("Error: timed out while waiting for target halted");
                }
                return "";
            };
            c["reg"] = Reg;
            c["bp"] = a =>
            {
                if (a.Length == 1)
                {
                    return String.Concat(mBreakpoints.Select((b, i) => $"Hardware breakpoint(IVA): addr=0x{b:x8}, len=0x2, num={i}\n"));
                }
                uint address = Bench.Number(a[1]);
                if (mBreakpoints.Contains(address))
                {
                    throw new TclError($"Error: Duplicate Breakpoint address: 0x{address:x8}");
                }
                mBreakpoints.Add(address);
                return $"breakpoint set at 0x{address:x}\n";
            };
            c["rbp"] = a =>
            {
                if (a[1] == "all")
                {
                    mBreakpoints.Clear();
                }
                else if (!mBreakpoints.Remove(Bench.Number(a[1])))
                {
                    throw new TclError($"Error: no breakpoint at address 0x{Bench.Number(a[1]):x8}");
                }
                return "";
            };

            c["mdw"] = a =>
            {
                // Reads one word and ignores any count argument, which OpenOCD's mdw uses to dump
                // several words.
                uint address = Bench.Number(a[1]);
                return $"0x{address:x8}: {BitConverter.ToUInt32(mBoard.DebuggerRead(address, 4), 0):x8} \n";
            };
            c["mww"] = a =>
            {
                mBoard.DebuggerWrite(Bench.Number(a[1]), BitConverter.GetBytes(Bench.Number(a[2])));
                return "";
            };
            c["mem2array"] = a =>
            {
                uint address = Aligned(a[2], a[3]);
                byte[] data = mBoard.DebuggerRead(address, 4 * (int)Bench.Number(a[4]));
                Dictionary<string, string> array = new Dictionary<string, string>();
                for (int i = 0; i < data.Length / 4; i++)
                {
                    array[i.ToString()] = BitConverter.ToUInt32(data, i * 4).ToString();
                }
                Tcl.Arrays[a[1]] = array;
                return "";
            };
            c["array2mem"] = a =>
            {
                uint address = Aligned(a[2], a[3]);
                Dictionary<string, string> array;
                if (!Tcl.Arrays.TryGetValue(a[1], out array))
                {
                    throw new TclError($"array2mem: {a[1]} is not an array");
                }
                byte[] data = new byte[4 * (int)Bench.Number(a[4])];
                for (int i = 0; i < data.Length / 4; i++)
                {
                    string value;
                    if (!array.TryGetValue(i.ToString(), out value))
                    {
                        throw new TclError($"array2mem: array element {i} missing");
                    }
                    BitConverter.GetBytes(Bench.Number(value)).CopyTo(data, i * 4);
                }
                mBoard.DebuggerWrite(address, data);
                return "";
            };

            c["load_image"] = a =>
            {
                StringBuilder text = new StringBuilder();
                int total = 0;
                foreach (KeyValuePair<uint, byte[]> section in Image(a))
                {
                    // Writes straight to any address, flash banks included, while OpenOCD's
                    // load_image does plain memory writes that do not go through a flash driver.
                    mBoard.DebuggerWrite(section.Key, section.Value);
                    text.Append($"{section.Value.Length} bytes written at address 0x{section.Key:x8}\n");
                    total += section.Value.Length;
                }
                mBoard.ImageLoaded = true;
                // The time is fixed at 0.001000s, so the rate is just the byte count divided by
                // 1.024; OpenOCD reports the measured time.
                return text.Append($"downloaded {total} bytes in 0.001000s ({total / 1.024:0.000} KiB/s)\n").ToString();
            };
            c["verify_image"] = a =>
            {
                Verify(Image(a));
                return "0";
            };
            c["verify_image_checksum"] = a =>
            {
                List<KeyValuePair<uint, byte[]>> image = Image(a);
                foreach (KeyValuePair<uint, byte[]> section in image)
                {
                    if (Images.Crc32(section.Value) != Images.Crc32(mBoard.Read(section.Key, section.Value.Length)))
                    {
                        throw new TclError($"Error: checksum mismatch at address 0x{section.Key:x8}");
                    }
                }
                return $"verified {image.Sum(s => s.Value.Length)} bytes in 0.001000s\n";
            };
            c["program"] = a =>
            {
                List<KeyValuePair<uint, byte[]>> image = Image(a.Where(w => w != "verify").ToArray());
                Reset(true);
                FlashWrite(image, true);
                if (a.Contains("verify"))
                {
                    Verify(image);
                }
                return "";
            };
            c["flash"] = Flash;
            c["mass_erase"] = c["efm32s2_dci_device_erase"] = a =>
            {
                foreach (uint[] bank in mBoard.Banks)
                {
                    mBoard.Erase(bank[0], bank[1] * bank[2]);
                }
                return "";
            };
        }

        /// <summary>Runs the -c script at start-up: configuration lines nobody knows are accepted.</summary>
        public void Configure(string script)
        {
            // Unknown commands are accepted only during configuration; OpenOCD fails on a command
            // it does not know.
            Tcl.Unknown = a => "";
            Tcl.Eval(script);
            Tcl.Unknown = null;
        }

        /// <summary>Runs one Tcl-port request: its result, or the first error's text.</summary>
        public string Request(string line)
        {
            try
            {
                return Tcl.Eval(line);
            }
            catch (TclReturn r)
            {
                return r.Value;
            }
            catch (TclError e)
            {
                return e.Message;
            }
        }

        string Adapter(string[] a)
        {
            switch (a[1])
            {
                case "driver":
                    mDriver = a[2];
                    return "";
                case "serial":
                    return Serial(a[2]);
                case "speed":
                    return $"adapter speed: {Bench.Number(a[2])} kHz\n";
                case "srst":
                    if (!mSrst.ContainsKey(a[2]))
                    {
                        throw new TclError($"adapter srst: unknown setting \"{a[2]}\"");
                    }
                    mSrst[a[2]] = a.Length > 3 ? Bench.Number(a[3]) : mSrst[a[2]];
                    return $"adapter srst {a[2]}: {mSrst[a[2]]}";
                default:
                    return "";
            }
        }

        /// <summary>The jlink / cmsis-dap commands, present only with that driver.</summary>
        string Driver(string driver, string[] a)
        {
            if (mDriver != driver)
            {
                throw new TclError($"invalid command name \"{driver}\"");
            }
            if (a[1] == "serial")
            {
                return Serial(a[2]);
            }
            if (a[1] == "cmd" && driver == "cmsis-dap")
            {
                Dap(a.Skip(2).Select(w => (byte)Bench.Number(w)).ToArray());
                return "";
            }
            throw new TclError($"{driver}: unknown subcommand \"{a[1]}\"");
        }

        /// <summary>Opens the probe with this serial; a probe not plugged in or busy ends the program.</summary>
        string Serial(string serial)
        {
            string[] probe = mBoard.Bench.All("probe").FirstOrDefault(p => p[0].Substring(p[0].LastIndexOf('\\') + 1) == serial);
            // A missing or busy probe ends the process here, whereas OpenOCD's serial command only
            // stores the serial and the missing probe is reported at init.
            if (probe == null || probe.Contains("busy"))
            {
                Console.Error.WriteLine(mDriver == "jlink" ? "Error: No J-Link device found." : "Error: unable to find a matching CMSIS-DAP device");
                Console.Error.Flush();
                Environment.Exit(1);
            }
            mProbe = probe[0];
            mBoard.Info($"{mDriver} probe, serial {serial}");
            return "";
        }

        /// <summary>One CMSIS-DAP command: prints "Returned data" with the probe's answer.</summary>
        void Dap(byte[] cmd)
        {
            byte[] reply = { cmd[0], 0 };
            if (cmd[0] == 0x00 && cmd.Length > 1 && (cmd[1] == 1 || cmd[1] == 2))
            {
                // DAP_Info ids 1 and 2 answer with the VID or PID number taken from the probe
                // path, whereas CMSIS-DAP defines them as the vendor and product name strings.
                Match id = Regex.Match(mProbe, cmd[1] == 1 ? "VID_([0-9A-Fa-f]{4})" : "PID_([0-9A-Fa-f]{4})");
                uint value = id.Success ? Convert.ToUInt32(id.Groups[1].Value, 16) : 0;
                reply = new byte[] { 0, (byte)value, (byte)(value >> 8), 0 };
            }
            else if (cmd[0] == 0x01 && cmd.Length > 2)
            {
                mBoard.Info($"probe LED {cmd[1]} {(cmd[2] != 0 ? "on" : "off")}");
            }
            else if (cmd[0] == 0x10 && cmd.Length > 2 && (cmd[2] & 0x80) != 0)
            {
                // DAP_SWJ_Pins driving nRESET: low holds the core in reset, high lets it run.
                bool release = (cmd[1] & 0x80) != 0;
                if (release && mSrstAsserted && !mResetting)
                {
                    CoreReset(false);
                }
                mSrstAsserted = !release;
            }
            Tcl.Print("Returned data " + String.Join(" ", reply.Select(b => b.ToString("x2"))) + "\n");
        }

        /// <summary>The chip's target and DAP commands; the names need only begin with the chip
        /// name from the config (nrf91.cfg's chip answers to nrf9160.cpu, as the library calls it).</summary>
        Func<string[], string> ChipCommand(string name)
        {
            string chip;
            if (!Tcl.Vars.TryGetValue("_CHIPNAME", out chip) || !name.StartsWith(chip))
            {
                return null;
            }
            if (name.EndsWith(".cpu"))
            {
                return Cpu;
            }
            if (name.EndsWith(".dap"))
            {
                return a => "";
            }
            return null;
        }

        string Cpu(string[] a)
        {
            if (a[1] == "configure")
            {
                for (int i = 2; i < a.Length; i += 2)
                {
                    if (a[i] == "-event")
                    {
                        // Only the reset-start event script is kept; every other configure option
                        // and event is dropped, while OpenOCD applies them.
                        mResetStart = a[i + 1] == "reset-start" ? a[i + 2] : mResetStart;
                        i++;
                    }
                }
            }
            return "";
        }

        void Reset(bool halt)
        {
            mResetting = true;
            try
            {
                if (mResetStart != null)
                {
                    Tcl.Eval(mResetStart);
                }
            }
            finally
            {
                mResetting = false;
            }
            CoreReset(halt);
        }

        /// <summary>The core comes out of reset: vectors from address 0, image gone, halted or run.</summary>
        void CoreReset(bool halt)
        {
            mBoard.ImageLoaded = false;
            Dictionary<string, uint> r = mBoard.Registers;
            r["sp"] = r["msp"] = mBoard.ReadWord(0);
            r["pc"] = mBoard.ReadWord(4) & ~1u;
            r["lr"] = 0xFFFFFFFF;
            r["xpsr"] = 0x01000000;
            mRunning = false;
            mBoard.OnHalted();
            if (!halt)
            {
                Run();
            }
        }

        /// <summary>Lets the core run; with a breakpoint set it stops there at once.</summary>
        void Run()
        {
            mRunning = true;
            mBoard.OnStarted();
            if (mBreakpoints.Count > 0)
            {
                // The core halts at the first breakpoint at once, without running any code, while
                // a real core halts only on reaching that address.
                mBoard.Registers["pc"] = mBreakpoints[0];
                mRunning = false;
                mBoard.OnHalted();
            }
        }

        string Reg(string[] a)
        {
            if (!mBoard.Registers.ContainsKey(a[1]))
            {
                throw new TclError($"Error: register {a[1]} not found in current target");
            }
            if (a.Length > 2)
            {
                mBoard.Registers[a[1]] = Bench.Number(a[2]);
            }
            return $"{a[1]} (/32): 0x{mBoard.Registers[a[1]]:X8}\n";
        }

        /// <summary>The address of a 32-bit mem2array/array2mem, the only width the library sends.</summary>
        static uint Aligned(string bits, string address)
        {
            // Only 32-bit width is accepted, while OpenOCD's mem2array and array2mem also take 8
            // and 16.
            if (bits != "32")
            {
                throw new TclError($"Invalid width param, must be 32: {bits}");
            }
            uint value = Bench.Number(address);
            if (value % 4 != 0)
            {
                throw new TclError($"Invalid address alignment: 0x{value:x8}");
            }
            return value;
        }

        /// <summary>The image named by "cmd path [offset [type]]", its sections at their addresses.</summary>
        static List<KeyValuePair<uint, byte[]>> Image(string[] a)
        {
            if (!File.Exists(a[1]))
            {
                throw new TclError($"Error: couldn't open {a[1]}");
            }
            return Images.Load(File.ReadAllBytes(a[1]), a.Length > 2 ? Bench.Number(a[2]) : 0, a.Length > 3 ? a[3] : null);
        }

        void Verify(List<KeyValuePair<uint, byte[]>> image)
        {
            foreach (KeyValuePair<uint, byte[]> section in image)
            {
                byte[] memory = mBoard.Read(section.Key, section.Value.Length);
                for (int i = 0; i < memory.Length; i++)
                {
                    if (memory[i] != section.Value[i])
                    {
                        throw new TclError($"diff 0 address 0x{section.Key + i:x8}. Was 0x{memory[i]:x2} instead of 0x{section.Value[i]:x2}\nError: verify failed");
                    }
                }
            }
        }

        /// <summary>Programs internal flash: optionally erases the sectors first, then bits only clear.</summary>
        int FlashWrite(List<KeyValuePair<uint, byte[]>> image, bool erase)
        {
            foreach (KeyValuePair<uint, byte[]> section in image)
            {
                uint[] bank = mBoard.BankOf(section.Key, (uint)section.Value.Length);
                if (bank == null)
                {
                    throw new TclError($"Error: no flash bank found for address 0x{section.Key:x8}");
                }
                if (erase)
                {
                    uint first = (section.Key - bank[0]) / bank[1] * bank[1] + bank[0];
                    uint end = section.Key + (uint)section.Value.Length;
                    mBoard.Erase(first, (end - first + bank[1] - 1) / bank[1] * bank[1]);
                }
            }
            foreach (KeyValuePair<uint, byte[]> section in image)
            {
                byte[] data = mBoard.Read(section.Key, section.Value.Length);
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] &= section.Value[i];
                }
                mBoard.DebuggerWrite(section.Key, data);
            }
            return image.Sum(s => s.Value.Length);
        }

        string Flash(string[] a)
        {
            switch (a[1])
            {
                case "write_image":
                    bool erase = a[2] == "erase";
                    string[] args = a.Skip(erase ? 2 : 1).ToArray();
                    int written = FlashWrite(Image(args), erase);
                    return (erase ? "auto erase enabled\n" : "") + $"wrote {written} bytes from file {args[1]} in 0.001000s ({written / 1.024:0.000} KiB/s)\n";
                case "erase_sector":
                    int number = (int)Bench.Number(a[2]);
                    if (number >= mBoard.Banks.Count)
                    {
                        throw new TclError($"Error: flash bank '{number}' not found");
                    }
                    uint[] bank = mBoard.Banks[number];
                    uint first = Bench.Number(a[3]);
                    uint last = Bench.Number(a[4]);
                    if (first > last || last >= bank[2])
                    {
                        throw new TclError($"Error: sectors {first} to {last} are not in flash bank {number}");
                    }
                    mBoard.Erase(bank[0] + first * bank[1], (last - first + 1) * bank[1]);
                    return $"erased sectors {first} through {last} on flash bank {number} in 0.001000s\n";
                case "erase_address":
                    uint address = Bench.Number(a[a.Length - 2]);
                    uint length = Bench.Number(a[a.Length - 1]);
                    uint[] holder = mBoard.BankOf(address, length);
                    // The pad option, which OpenOCD uses to widen an unaligned range to whole
                    // sectors, is ignored; only the last two words are read.
                    if (holder == null || (address - holder[0]) % holder[1] != 0 || length % holder[1] != 0)
                    {
                        throw new TclError($"Error: address range 0x{address:x8} .. 0x{address + length - 1:x8} is not sector-aligned");
                    }
                    mBoard.Erase(address, length);
                    return $"erased address 0x{address:x8} (length {length}) in 0.001000s\n";
                default:
                    throw new TclError($"flash: unknown subcommand \"{a[1]}\"");
            }
        }
    }
}
