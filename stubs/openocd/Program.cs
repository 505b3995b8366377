// Stand-in for the openocd program together with the debug probe and the board behind it
// (OpenOCD itself cannot run here without a probe and an MCU). Connection starts it as
// <InstallRoot>\bin\openocd.exe with a -c script and drives it over the Tcl port; the bench file
// named by OPENOCD_STUB_BENCH says what is plugged in. See shared/STANDINS.md.
using System;

namespace OpenOCDStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            Bench bench = Bench.Load();
            Board board = new Board(bench);
            new Sprite(board);
            new Lr1110(board);
            new NrfModem(board);
            Console.Error.WriteLine("Error: not written yet");
            return 1;
        }
    }
}
