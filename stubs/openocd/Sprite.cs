// Part of the openocd stand-in (see Program.cs): the on-board flash helper (sprite) that JtagSprite loads.
namespace OpenOCDStub
{
    class Sprite
    {
        public Sprite(Board board)
        {
        }
    }
}
