// Part of the openocd stand-in (see Program.cs): the LR1110 radio on the helper's SPI port 1.
namespace OpenOCDStub
{
    class Lr1110
    {
        public Lr1110(Board board)
        {
        }
    }
}
