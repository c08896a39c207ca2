/*
 * Bit flags for measurement kinds, combinable with bitwise OR.
 */
using System;
using System.Windows.Forms;

namespace MonoScan.Scanners.Vag.Digifant {
	[Flags()]
	public enum Measurements {
		Groups = 1,
		Zones = 2,
		/// <summary>
		/// Equals Groups | Zones, with both bits set.
		/// </summary>
		All = 3,
	}
}
