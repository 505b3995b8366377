// Part of the openocd stand-in (see Program.cs): the nRF9160 modem's DFU loader that NRFUpdateService drives.
namespace OpenOCDStub
{
    class NrfModem
    {
        public NrfModem(Board board)
        {
        }
    }
}
