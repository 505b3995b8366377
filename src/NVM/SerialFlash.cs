/*
 * Keeps the SerialFlash name as an obsolete subclass whose constructor forwards the connection and
 * firmware root to JtagSprite, passing null for three arguments.
 */
using OpenOCD.Targets;
using System;

namespace OpenOCD.NVM
{
	public class SerialFlash : JtagSprite
	{
		[Obsolete("Use JtagSprite")]
		public SerialFlash(Connection conX, string firmwareRoot = "Firmwares", int flashTimeout = 4000) 
			: base(conX, firmwareRoot, null, null, null)
		{
		}
	}
}
