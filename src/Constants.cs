/*
 * Shared enumerations for dialog behaviour, message buttons and icons, protocol choices, graph
 * cursors, start modes, and Vag measurement and memory kinds; the file holds no logic.
 */
using System;
using System.Drawing;

namespace MonoScan
{
    public enum ShowDialogOptions
    {
        NoThrow,
        Throw
    }

    public enum MessageFormButtons
    {
        Ok,
        OkCancel,
        YesNo
    }

    public enum MessageFormIcon
    {
        Hand,
        Question,
        Exclamation,
        Asterisk,
        /// <summary>
        /// These aliases reuse the first four values, so Error equals Hand and a switch cannot list
        /// both as separate cases.
        /// </summary>
        Error = Hand,
        Confirmation = Question,
        Warning = Exclamation,
        Information = Asterisk
    }

    public enum Protocol
    {
        VagAuto,
        Vag2000,
        Vag1281,
        Iso2000
    }

    public enum ZoneGraphCursorType
    {
        Line,
        Point
    }

    public enum StartCommType
    {
        SlowFast,
        FastSlow,
        Slow,
        Fast
    }

    namespace Scanners.Vag
    {
        [Flags]
        public enum Measurements
        {
            Groups = 0x01,
            Zones = 0x02,

            /// <summary>
            /// Combines both bits, so All is 3 and HasFlag(Groups) is true for it.
            /// </summary>
            All = Groups | Zones
        }

        public enum DataFormKind
        {
            Ram,
            Eprom,
            Eeprom
        }
    }
}
