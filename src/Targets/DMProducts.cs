/*
 * Names the one-byte product ids a board reports; the values are sparse, so a byte with no entry,
 * such as 0x65 or 0x72, still casts to DMProducts, and ToString then gives the number instead of a
 * name.
 */
namespace OpenOCD.Targets
{
	/// <summary>
	/// Product ids as stored in byte 0 of a board's identity header.
	/// </summary>
	public enum DMProducts : byte
	{
		Remora2 = 0x3E,
		G41 = 0x43,
		Dart2 = 0x44,
		YabbyWifi = 0x48,
		YabbyGPS = 0x49,
		Falcon = 0x4A,
		Bolt = 0x4B,
		OysterV2 = 0x4D,
		Eagle = 0x4E,
		G42 = 0x4F,
		LineSag = 0x53,
		CableDrum = 0x54,
		YabbyNLR = 0x55,
		YabbyLR = 0x56,
		OysterV3 = 0x57,
		BoltV2 = 0x58,
		G70_4G = 0x59,
		DartV3_4G = 0x5B,
		OysterEdge = 0x5C,
		G70_2G = 0x5D,
		DartV3_2G = 0x5E,
		Goldfish = 0x5F,
		RemoraV3 = 0x60,
		Yabby3 = 0x61,
		OysterV3LR = 0x62,
		OysterV3_2G = 0x63,
		Hawk = 0x64,
		OysterV3_BLE10 = 0x66,
		Yabby3LR = 0x67,
		HawkSwarm = 0x68,
		BarraCoreNB = 0x69,
		OysterGlobal = 0x6A,
		RemoraGlobal = 0x6B,
		G150Global = 0x6C,
		BarraEdge_4G = 0x6D,
		BarraGPS_4G = 0x6E,
		LandatroScout = 0x6F,
		HawkLite = 0x70,
		MantaC = 0x71,
		G70_4G_BLE = 0x73,
		Dart3_4G_BLE = 0x74
	}
}
