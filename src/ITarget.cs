using System.Threading.Tasks;

namespace OpenOCD
{
    /// <summary>
    /// An MCU family or board that a Connection attaches to: its OpenOCD configuration, how to
    /// recognise it and how to start a helper image on it.
    /// </summary>
    public interface ITarget
    {
        string TargetName { get; }
        string ChipName { get; }
        string[] AttachCommands { get; }
        string[] DetachCommands { get; }
        TargetQuirks Quirks { get; set; }

        Task<bool> TargetProbe(Connection conX, int timeout = 4000);
        Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000);
    }
}
