/*
 * Binds the native MonoComm.dll diagnostic driver through P/Invoke and turns its out-pointers into
 * managed arrays. Most public wrappers call a private extern of the same name and check the
 * returned Status. Only on Ok do they copy the native result (a null-terminated array of ANSI
 * string pointers, a counted block of fixed-size structures, or a byte block) and then pass each
 * native pointer to Free. On other statuses an out array is set to null, and a ref array is left
 * as the caller passed it. The nested Iso class covers generic KW2000/OBD access, Vag covers VAG
 * units, and Vag.Iso covers their KW2000 services; none of the classes keeps managed state, so all
 * members are static and no class can be instantiated.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
 
namespace MonoScan
{
    //************************************************************************
    public class MonoComm
    {
        /// <summary>
        /// The uint base type makes the enum marshal as a 32-bit integer, both when it is passed to
        /// SetMessageLevel and when GetMessageLevel returns it.
        /// </summary>
        public enum MessageLevel : uint
        {
            None = 0,
            Error = 1,
            Warning = 2,
            Log0 = 3,
            Log1 = 4,
            Log2 = 5
        }

        /// <summary>
        /// Most externs return this enum directly, and the wrappers pass it on unchanged, so
        /// callers compare against Status.Ok rather than catching exceptions. Aliases share one
        /// numeric value, so a comparison with any alias matches all of them.
        /// </summary>
        public enum Status : uint
        {
            Ok                      = 0,
            /// <summary>
            /// OK and Success have the same value as Ok, so a test such as status == Status.Ok is
            /// also true when a caller wrote Status.Success.
            /// </summary>
            OK                      = Ok,
            Success                 = Ok,
            /// <summary>
            /// 1..0xFF: the link failed (adapter, K-line, block protocol); the session cannot be
            /// trusted. 0x100 and up: the control unit answered but refused or has no such data.
            /// Names that callers use for one meaning are aliases of one value.
            /// </summary>
            BaudRateOperationOutOfRange = 0x01,
            /// <summary>
            /// ReceiveNoAnswer is the same value as BaudRateOperationOutOfRange (0x01); a switch
            /// can therefore list only one of the two names.
            /// </summary>
            ReceiveNoAnswer         = BaudRateOperationOutOfRange,
            InvalidChecksum         = 0x02,
            ProtocolError           = InvalidChecksum,
            UseKwp2000InitComm      = 0x03,
            KeywordMismatch         = UseKwp2000InitComm,
            NoResponse              = 0x04,
            Timeout                 = 0x05,
            /// <summary>
            /// Timeout and ErrorConnectEcu are one value (0x05), so StatusToString's
            /// ErrorConnectEcu case also turns Timeout into "ECU timeout error".
            /// </summary>
            ErrorConnectEcu         = Timeout,
            FaultyResponse          = 0x06,
            NotConnected            = 0x07,
            /// <summary>
            /// ErrorConnectPort equals NotConnected (0x07), so a NotConnected status prints as
            /// "Communication port error".
            /// </summary>
            ErrorConnectPort        = NotConnected,
            EcuSessionLost          = 0x08,
            InvalidConfiguration    = 0x09,
            InvalidBlockChecksum    = 0x0A,
            InvalidBlockCounter     = 0x0B,
            ErrorConnectBlockIndex  = InvalidBlockCounter,
            InvalidBlockEnd         = 0x0C,
            InvalidBlockHeader      = 0x0D,
            InvalidBlockLength      = 0x0E,
            ErrorConnectEcuEcho     = 0x0F,
            ErrorConnectAdapter     = 0x10,
            ErrorConnect            = 0x11,
            /// <summary>
            /// ErrorImpl (0xFF) is the highest code in the link-failure range described above.
            /// </summary>
            ErrorImpl               = 0xFF,
            /// <summary>
            /// Error, NotAvailable and ReadFailed are all 0x100, the lowest value in the range
            /// where the control unit answered; StatusToString prints "Error" for each of them.
            /// </summary>
            Error                   = 0x100,
            NotAvailable            = Error,
            ReadFailed              = Error,
            Rejected                = 0x110,
            /// <summary>
            /// Rejected and ErrorEcu are both 0x110, so StatusToString reports a Rejected status as
            /// "ECU error".
            /// </summary>
            ErrorEcu                = Rejected,
            Busy                    = 0x121,
            AccessDenied            = 0x133,
            /// <summary>
            /// No status at or above this value has a case in StatusToString, so such codes print
            /// as hex, e.g. 0x181 gives "0x00000181".
            /// </summary>
            FirstManufacturerError  = 0x180,
        }

        /// <summary>
        /// Inside MonoComm, the bare name Exception refers to this class, not System.Exception.
        /// That is why the base type is written out in full.
        /// </summary>
        public class Exception : System.Exception
       {
            /// <summary>
            /// The field is protected so that derived exception types can read the status; outside
            /// callers use the read-only Status property.
            /// </summary>
            protected Status status;

            /// <summary>
            /// The message always carries the status text, and the status is also kept so callers
            /// can branch on it.
            /// </summary>
            public Exception(Status status) : base("MonoComm: " + StatusToString(status))
            {
                this.status = status;
            }

            public Status Status
            {
                get
                {
                    return this.status;
                }
            }

            /// <summary>
            /// The switch matches on values, so each case covers every alias of its value. For
            /// example, Status.InvalidBlockCounter (0x0B) hits the ErrorConnectBlockIndex case and
            /// gives "Block index error". Every case label is a different value, so the duplicate
            /// names in the enum do not clash here.
            /// </summary>
            private static string StatusToString(Status status)
            {
                switch (status)
                {
                    case Status.Error:
                        return "Error";
                    case Status.ErrorImpl:
                        return "Not implemented";
                    case Status.ErrorEcu:
                        return "ECU error";
                    case Status.ErrorConnect:
                        return "Communication error";
                    case Status.ErrorConnectPort:
                        return "Communication port error";
                    case Status.ErrorConnectEcu:
                        return "ECU timeout error";
                    case Status.ErrorConnectEcuEcho:
                        return "ECU echo error";
                    case Status.ErrorConnectAdapter:
                        return "Adapter timeout error";
                    case Status.ErrorConnectBlockIndex:
                        return "Block index error";
                }

                // Codes without a text, including Ok, are shown as eight-digit hex, e.g.
                // 0x00000180.
                return "0x" + ((uint)status).ToString("X8");
            }
        }

        /// <summary>
        /// The native code calls this with the context pointer given to Construct. The delegate
        /// must stay referenced while the native side can still call it.
        /// </summary>
        public delegate void MessageHandlerDelegate(IntPtr contextPtr, string message);

        /// <summary>
        /// A bool marshals as a 4-byte Win32 BOOL by default. With Pack=1, the fields take 4 + 2 +
        /// 1 = 7 bytes, and Size pads each entry to 8. The stride used in GetFaults comes from this
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=8)]
        public struct Fault
        {
           /// <summary>
           /// Sporadic is a 4-byte BOOL at offset 0. Zero reads as false and any other value reads
           /// as true.
           /// </summary>
           public bool Sporadic;
           /// <summary>
           /// Code starts at offset 4, right after the BOOL, because Pack=1 adds no padding.
           /// </summary>
           public ushort Code;
           /// <summary>
           /// SubCode sits at offset 6; offset 7 is the padding that Size=8 adds.
           /// </summary>
           public byte SubCode;
        }

        /// <summary>
        /// ExactSpelling=true makes the runtime look up exactly McConstruct, with no A or W suffix.
        /// The marshaler passes the delegate to native code as a function pointer.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McConstruct", ExactSpelling=true)]
        public static extern Status Construct(IntPtr contextPtr, MessageHandlerDelegate messageHandlerDelegate);

        /// <summary>
        /// Returns nothing, so a failure while tearing down cannot be seen from managed code.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McDestruct", ExactSpelling=true)]
        public static extern void Destruct();

        /// <summary>
        /// The entry point is named McSetMessagesLevel while the managed method is SetMessageLevel;
        /// EntryPoint is what links the two.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McSetMessagesLevel", ExactSpelling=true)]
        public static extern Status SetMessageLevel(MessageLevel messageLevel);

        [DllImport("MonoComm.dll", EntryPoint="McGetMessagesLevel", ExactSpelling=true)]
        public static extern MessageLevel GetMessageLevel();

        /// <summary>
        /// This private overload differs from the public one only in its out parameter (IntPtr
        /// instead of string[]), so the public wrapper below binds to it by argument type. With no
        /// CharSet given, portName is marshalled as an ANSI string.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McConnect", ExactSpelling=true)]
        static extern Status Connect(string portName, uint baudRate, byte address, out IntPtr descriptionsPtr);

        public static Status Connect(string portName, uint baudRate, byte address, out string[] descriptions)
        {
            // Receives the native pointer array. It is read only after a status of Ok.
            IntPtr descriptionsPtr;

            // On failure, descriptions is null rather than empty, so callers must check the status
            // first.
            Status status = Connect(portName, baudRate, address, out descriptionsPtr);
            // On a failed status descriptionsPtr is neither read nor freed.
            if (status == Status.Ok)
            {
                ArrayList arrayList = new ArrayList();

                // Holds each string pointer read from the array in turn. The loop stops at the
                // first zero pointer.
                IntPtr stringPtr;

                // The native side returns a null-terminated array of string pointers. The running
                // count doubles as the slot index: with 8-byte pointers, the third string is read
                // at offset 2 * 8 = 16. Each string is copied into managed memory before it is
                // released with Free, so nothing references native memory afterwards.
                while ((stringPtr = Marshal.ReadIntPtr(descriptionsPtr, arrayList.Count * IntPtr.Size)) != IntPtr.Zero)
                {
                    // PtrToStringAnsi copies bytes up to the first zero byte into a new managed
                    // string, so the native string can be freed right away.
                    arrayList.Add(Marshal.PtrToStringAnsi(stringPtr));

                    Free(stringPtr);
                }

                // The pointer array itself is released only after every string it points to has
                // been read and freed.
                Free(descriptionsPtr);

                // ArrayList.ToArray(Type) returns a plain Array, so the cast is needed to get
                // string[]. If the first slot is already zero, the result is an empty array, not
                // null.
                descriptions = (string[])arrayList.ToArray(typeof(string));
            }
            else
                descriptions = null;

            // The status is passed back as is, even when it is not Ok, so the caller decides
            // whether to throw a MonoComm.Exception.
            return status;
        }

        /// <summary>
        /// Unlike Vag.Disconnect, this returns no status.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McDisconnect", ExactSpelling=true)]
        public static extern void Disconnect();

        /// <summary>
        /// Returns a bare uint with no Status, so this call cannot report a failure.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McGetMaxIdleInterval", ExactSpelling=true)]
        public static extern uint GetMaxIdleInterval();

        [DllImport("MonoComm.dll", EntryPoint="McIdle", ExactSpelling=true)]
        public static extern Status Idle();

        /// <summary>
        /// A private extern overload, told apart from the public wrapper by its out IntPtr
        /// parameter.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McGetDescriptions", ExactSpelling=true)]
        static extern Status GetDescriptions(out IntPtr descriptionsPtr);

        public static Status GetDescriptions(out string[] descriptions)
        {
            IntPtr descriptionsPtr;

            // Descriptions are read again from the native side without reconnecting, using the
            // same copy-then-free walk as Connect.
            Status status = GetDescriptions(out descriptionsPtr);
            if (status == Status.Ok)
            {
                ArrayList arrayList = new ArrayList();

                IntPtr stringPtr;

                // This uses the same null-terminated pointer-array layout and release order as
                // Connect.
                while ((stringPtr = Marshal.ReadIntPtr(descriptionsPtr, arrayList.Count * IntPtr.Size)) != IntPtr.Zero)
                {
                    arrayList.Add(Marshal.PtrToStringAnsi(stringPtr));

                    Free(stringPtr);
                }

                Free(descriptionsPtr);

                // As in Connect, an array whose first pointer is zero yields an empty, non-null
                // array.
                descriptions = (string[])arrayList.ToArray(typeof(string));
            }
            else
                descriptions = null;

            // The status is returned unchanged, and descriptions is null whenever it is not Ok.
            return status;
        }

        /// <summary>
        /// The native side supplies both the entry count and the block. The wrapper trusts count to
        /// match the block's size.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McGetFaults", ExactSpelling=true)]
        static extern Status GetFaults(out uint count, out IntPtr faultsPtr);

        /// <summary>
        /// This returns the top-level Fault type, which has the same 8-byte layout as Vag.Fault and
        /// Vag.Iso.Dtc.
        /// </summary>
        public static Status GetFaults(out Fault[] faults)
        {
            uint count;
            IntPtr faultsPtr;

            Status status = GetFaults(out count, out faultsPtr);
            if (status == Status.Ok)
             {
                 // A count of zero gives an empty array, and Free still receives faultsPtr.
                 faults = new Fault[count];

                 // The Type object is looked up once and reused for both the stride and the
                 // unmarshalling in the loop.
                 Type faultType = typeof(Fault);

                 // The signed i is compared with the unsigned count, so both are widened to long
                 // and the comparison stays correct.
                 for (int i = 0; i < count; i++)
                 {
                     // Each element is located by a fixed stride from Marshal.SizeOf. Entry i
                     // starts at faultsPtr + i * 8.
                     IntPtr ptr = (IntPtr)(faultsPtr.ToInt64() + i * Marshal.SizeOf(faultType));
                     // PtrToStructure builds a boxed Fault from the native bytes; the cast unboxes
                     // it into the array slot.
                     faults[i] = (Fault)Marshal.PtrToStructure(ptr, faultType);
                 }

                 // The block is released only after all count entries have been copied into the
                 // managed array.
                 Free(faultsPtr);
             }
             else
                faults = null;

             // faults is null on any status other than Ok.
             return status;
        }

        /// <summary>
        /// Returns only a status; the fault list has to be fetched again with GetFaults to see the
        /// result.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McClearFaults", ExactSpelling=true)]
        public static extern Status ClearFaults();

        /// <summary>
        /// Unlike GetBasicSettings, the native side chooses how many zone bytes to return and
        /// allocates the block itself.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McGetBasicSettingsVar", ExactSpelling=true)]
        static extern Status GetBasicSettingsVar(out uint count, out IntPtr zonesPtr);

        public static Status GetBasicSettingsVar(out byte[] zones)
        {
            uint count;
            IntPtr zonesPtr;

            Status status = GetBasicSettingsVar(out count, out zonesPtr);
            if (status == Status.Ok)
            {
                // Zero is a valid count and gives an empty array. Native memory is copied before
                // it is freed.
                zones = new byte[count];
                // Copies exactly count bytes. A count of zero copies nothing but still frees the
                // pointer.
                Marshal.Copy(zonesPtr, zones, 0, zones.Length);

                Free(zonesPtr);
            }
            else
                zones = null;

            return status;
        }

        /// <summary>
        /// A byte array is blittable, so the marshaler pins it and the native code writes straight
        /// into the caller's buffer. [Out] tells it not to copy the contents in.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McGetBasicSettings", ExactSpelling=true)]
        static extern Status GetBasicSettings(uint count, [Out] byte[] zones);

        /// <summary>
        /// The caller allocates the buffer, and its length tells the native side how many zone
        /// bytes to fill.
        /// </summary>
        public static Status GetBasicSettings(byte[] zones)
        {
            // A null zones argument throws in managed code before the native call, because Length
            // is read first.
            return GetBasicSettings((uint)zones.Length, zones);
        }

        /// <summary>
        /// The native side fills actuatorCode through the out parameter; the status tells whether
        /// the value is valid.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McTestActuator", ExactSpelling=true)]
        public static extern Status TestActuator(out ushort actuatorCode);

        [DllImport("MonoComm.dll", EntryPoint="McAllocate", ExactSpelling=true)]
        static extern IntPtr Allocate(IntPtr size);

        /// <summary>
        /// Releases memory that the native side handed out. The wrappers call it only after copying
        /// the data into managed memory, so no managed object keeps a native pointer.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McFree", ExactSpelling=true)]
        static extern void Free(IntPtr buffer);

        /// <summary>
        /// The marshaler copies the whole native structure, including all three nested sections,
        /// into the caller's Settings.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McGetSettings", ExactSpelling=true)]
        public static extern Status GetSettings(out Settings settings);

        /// <summary>
        /// The structure is passed by reference and sent whole. Fields that should keep their
        /// values should therefore come from an earlier GetSettings.
        /// </summary>
        [DllImport("MonoComm.dll", EntryPoint="McSetSettings", ExactSpelling=true)]
        public static extern Status SetSettings(ref Settings settings);

        /// <summary>
        /// Link timing kept by the driver. The layout matches the native structure field for
        /// field (natural alignment; a bool is a 4-byte BOOL).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Settings
        {
            /// <summary>
            /// The field order must match the native structure, because Sequential layout places
            /// the fields in the order they are declared.
            /// </summary>
            public IsoSettings iso;
            public VagSettings vag;
            public PortSettings port;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IsoSettings
        {
            /// <summary>
            /// Offsets follow natural alignment. The four uints take bytes 0 to 15, and
            /// scannerAddress is byte 16.
            /// </summary>
            public uint blockTimeout;
            public uint byteTimeout;
            public uint connectAttemptCount;
            public uint serviceAttemptCount;
            /// <summary>
            /// The single trailing byte makes IsoSettings 17 bytes of data, which padding rounds up
            /// to 20. With VagSettings at 20 and PortSettings at 4, Settings totals 44 bytes.
            /// </summary>
            public byte scannerAddress;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct VagSettings
        {
            /// <summary>
            /// VagSettings holds five uints in a row, 20 bytes with no padding.
            /// </summary>
            public uint timeout;
            public uint breakTimeout;
            public uint connectAttemptCount;
            public uint blockAttemptCount;
            public uint breakAttemptCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PortSettings
        {
            /// <summary>
            /// This is marshalled as a 4-byte BOOL, so PortSettings is 4 bytes long.
            /// </summary>
            public bool enableDtr;
        }

        /// <summary>
        /// Copies a null-terminated native array of string pointers (the layout Connect reads)
        /// and frees it.
        /// </summary>
        static string[] ToStrings(IntPtr stringsPtr)
        {
            // Used by the Vag wrappers, which call it only after an Ok status; the pointer array
            // it receives is therefore always valid.
            ArrayList arrayList = new ArrayList();

            IntPtr stringPtr;

            // The running count doubles as the slot index. With 8-byte pointers, slot 3 is read at
            // offset 24, and a zero slot ends the walk.
            while ((stringPtr = Marshal.ReadIntPtr(stringsPtr, arrayList.Count * IntPtr.Size)) != IntPtr.Zero)
            {
                arrayList.Add(Marshal.PtrToStringAnsi(stringPtr));

                // Each string is freed as soon as it has been copied into managed memory.
                Free(stringPtr);
            }

            // The pointer array itself is freed last, after every string it points to.
            Free(stringsPtr);

            return (string[])arrayList.ToArray(typeof(string));
        }

        /// <summary>
        /// Copies count native structures laid out by a fixed stride into a managed array, reusing
        /// the caller's array when it has the right length, then frees the block.
        /// </summary>
        static void ToStructures<T>(uint count, IntPtr structuresPtr, ref T[] structures)
        {
            // The caller's array is reused when its length matches count; otherwise a new one is
            // made. A ref Zone[] of 4 is reused when 4 zones arrive, and a new array is made when
            // 3 arrive. Callers that pass null, such as Vag.GetFaults, always get a new array.
            if (structures == null || structures.Length != count)
                structures = new T[count];

            // The stride comes from the marshalled size of T. For Fault and Dtc it is 8. For Zone
            // it is 16 with 8-byte pointers (a byte, padding, an int at offset 4, and a pointer at
            // offset 8).
            int size = Marshal.SizeOf(typeof(T));

            for (int i = 0; i < count; i++)
            {
                // Entry i starts at structuresPtr + i * size. For a Zone on a 64-bit process,
                // entry 2 starts at offset 32.
                IntPtr ptr = (IntPtr)(structuresPtr.ToInt64() + i * size);
                // PtrToStructure reads a Zone's LPStr field into a new managed string, so the
                // String member no longer points at native memory.
                structures[i] = (T)Marshal.PtrToStructure(ptr, typeof(T));
            }

            // The block is freed only after all count entries have been read, so a caller keeps no
            // pointer into it.
            Free(structuresPtr);
        }

        //************************************************************************
        /// <summary>
        /// Generic ISO 14230 (KW2000) / OBD access.
        /// </summary>
        public class Iso
        {
            /// <summary>
            /// The aliases Slow/SlowInit and Fast/FastInit give the same values, 0 and 1, so either
            /// spelling selects the same init mode.
            /// </summary>
            public enum StartCommType : uint
            {
                Slow = 0,
                SlowInit = Slow,
                Fast = 1,
                FastInit = Fast
            }

            /// <summary>
            /// blockCharTime is filled by the native side through the out parameter. This entry
            /// point is also used for VAG KW2000 sessions, whose stop call is this class's
            /// StopCommunication.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McIsoStartCommunication", ExactSpelling=true)]
            public static extern Status StartCommunication(string portName, StartCommType startCommType, byte address, out uint blockCharTime);

            [DllImport("MonoComm.dll", EntryPoint="McIsoStopCommunication", ExactSpelling=true)]
            public static extern Status StopCommunication();

            [DllImport("MonoComm.dll", EntryPoint="McIsoTesterPresent", ExactSpelling=true)]
            public static extern Status TesterPresent();

            [DllImport("MonoComm.dll", EntryPoint="McIsoClearDiagnosticInformation", ExactSpelling=true)]
            public static extern Status ClearDiagnosticInformation();

            /// <summary>
            /// Returns the count and a native block of 16-bit codes, which the wrapper below copies
            /// and frees.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McIsoReadDtc", ExactSpelling=true)]
            static extern Status ReadDtc(out uint count, out IntPtr codesPtr);

            /// <summary>
            /// The two top bits of each code are the P/C/B/U letter.
            /// </summary>
            public static Status ReadDtc(out ushort[] codes)
            {
                uint count;
                IntPtr codesPtr;

                Status status = ReadDtc(out count, out codesPtr);
                if (status == Status.Ok)
                {
                    // Marshal.Copy has an overload for short[] but none for ushort[], so the codes
                    // are first copied as signed values.
                    short[] values = new short[count];
                    Marshal.Copy(codesPtr, values, 0, values.Length);

                    Free(codesPtr);

                    codes = new ushort[count];
                    // BlockCopy counts bytes, hence Length * 2. It moves the bits unchanged: a
                    // code of 0x8123 read as -32477 comes out as the ushort 33059 (0x8123).
                    Buffer.BlockCopy(values, 0, codes, 0, values.Length * 2);
                }
                else
                    codes = null;

                return status;
            }

            /// <summary>
            /// The private constructor blocks instantiation; the class only groups static entry
            /// points.
            /// </summary>
            private Iso()
            {
            }
        }

        //************************************************************************
        /// <summary>
        /// VAG control units over KW1281, and over KW2000 (nested Iso).
        /// </summary>
        public class Vag
        {
            /// <summary>
            /// The aliases map two names onto each value: Normal and ReadFromRam are 0, Basic and
            /// Body are 1.
            /// </summary>
            public enum MeasurementMode : uint
            {
                Normal = 0,
                ReadFromRam = Normal,
                Basic = 1,
                Body = Basic
            }

            /// <summary>
            /// One measured zone: Type 0 = no value, 0x10 and 0x88 = status bits in bits 8-15 of
            /// Int, 0x25 = string table id, others numeric. String is null or a text sent by the
            /// unit.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct Zone
            {
                /// <summary>
                /// Type decides how Int and String are to be read, as the comment on Zone explains.
                /// </summary>
                public byte Type;
                /// <summary>
                /// Under Sequential layout with default packing, Int sits at offset 4, after the
                /// Type byte and three padding bytes.
                /// </summary>
                public int Int;
                /// <summary>
                /// LPStr marshals a native char pointer to and from a managed string; a zero
                /// pointer becomes null.
                /// </summary>
                [MarshalAs(UnmanagedType.LPStr)]
                public string String;
            }

            /// <summary>
            /// This type has the same 8-byte packed layout as MonoComm.Fault, so ToStructures walks
            /// the native block with a stride of 8.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack=1, Size=8)]
            public struct Fault
            {
               public bool Sporadic;
               public ushort Code;
               public byte SubCode;
            }

            /// <summary>
            /// Compared with the top-level McConnect, this native call also returns blockCharTime.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagConnect", ExactSpelling=true)]
            static extern Status Connect(string portName, uint baudRate, byte address, out IntPtr descriptionsPtr, out uint blockCharTime);

            public static Status Connect(string portName, uint baudRate, byte address, out string[] descriptions, out uint blockCharTime)
            {
                IntPtr descriptionsPtr;

                // blockCharTime is assigned by the native call whatever the status, which also
                // satisfies C#'s rule that out parameters must be set.
                Status status = Connect(portName, baudRate, address, out descriptionsPtr, out blockCharTime);
                // ToStrings runs only on Ok, so a failed connect neither reads nor frees
                // descriptionsPtr.
                descriptions = status == Status.Ok ? ToStrings(descriptionsPtr) : null;

                return status;
            }

            /// <summary>
            /// Unlike the top-level Disconnect, this returns a status.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagDisconnect", ExactSpelling=true)]
            public static extern Status Disconnect();

            [DllImport("MonoComm.dll", EntryPoint="McVagIdle", ExactSpelling=true)]
            public static extern Status Idle();

            /// <summary>
            /// A private extern overload, told apart from the public wrapper by its out IntPtr
            /// parameter.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagGetDescriptions", ExactSpelling=true)]
            static extern Status GetDescriptions(out IntPtr descriptionsPtr);

            public static Status GetDescriptions(out string[] descriptions)
            {
                IntPtr descriptionsPtr;

                Status status = GetDescriptions(out descriptionsPtr);
                // On Ok the copied strings replace the native array, which ToStrings frees.
                descriptions = status == Status.Ok ? ToStrings(descriptionsPtr) : null;

                return status;
            }

            /// <summary>
            /// Returns a count and a native block of Vag.Fault entries.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagGetFaults", ExactSpelling=true)]
            static extern Status GetFaults(out uint count, out IntPtr faultsPtr);

            /// <summary>
            /// A single fault {Code 0xFFFF, SubCode 8} means the fault memory is empty.
            /// </summary>
            public static Status GetFaults(out Fault[] faults)
            {
                uint count;
                IntPtr faultsPtr;

                // Setting faults to null first assigns the out parameter on every path, and it
                // makes ToStructures allocate a fresh array of exactly count entries.
                faults = null;
                Status status = GetFaults(out count, out faultsPtr);
                if (status == Status.Ok)
                    ToStructures(count, faultsPtr, ref faults);

                return status;
            }

            [DllImport("MonoComm.dll", EntryPoint="McVagClearFaults", ExactSpelling=true)]
            public static extern Status ClearFaults();

            /// <summary>
            /// Only the workshop code is passed; the status is the only result.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagClearAdaptions", ExactSpelling=true)]
            public static extern Status ClearAdaptions(uint workshopCode);

            /// <summary>
            /// Besides a status, the native call returns a pointer array with the unit's new
            /// identification.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagSetCoding", ExactSpelling=true)]
            static extern Status SetCoding(uint workshopCode, ushort coding, out IntPtr descriptionsPtr);

            /// <summary>
            /// The unit answers a recoding with its new identification.
            /// </summary>
            public static Status SetCoding(uint workshopCode, ushort coding, out string[] descriptions)
            {
                IntPtr descriptionsPtr;

                // descriptions is filled only when the recoding succeeds; otherwise it is null.
                Status status = SetCoding(workshopCode, coding, out descriptionsPtr);
                descriptions = status == Status.Ok ? ToStrings(descriptionsPtr) : null;

                return status;
            }

            /// <summary>
            /// Returns only a status; a rejected login is reported through it, not by an exception.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagLogin", ExactSpelling=true)]
            public static extern Status Login(uint workshopCode, ushort passCode);

            [DllImport("MonoComm.dll", EntryPoint="McVagGetGroupMeasurements", ExactSpelling=true)]
            static extern Status GetGroupMeasurements(MeasurementMode measurementMode, byte groupCode, out uint count, out IntPtr zonesPtr);

            /// <summary>
            /// Through the ref parameter, a caller that polls one group repeatedly can reuse one
            /// array as long as the zone count stays the same. On a failed status the array is left
            /// as it was passed.
            /// </summary>
            public static Status GetGroupMeasurements(MeasurementMode measurementMode, byte groupCode, ref Zone[] zones)
            {
                uint count;
                IntPtr zonesPtr;

                Status status = GetGroupMeasurements(measurementMode, groupCode, out count, out zonesPtr);
                if (status == Status.Ok)
                    ToStructures(count, zonesPtr, ref zones);

                return status;
            }

            /// <summary>
            /// Takes the same groupCode that was passed to GetGroupMeasurements.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagCloseGroupMeasurements", ExactSpelling=true)]
            public static extern Status CloseGroupMeasurements(byte groupCode);

            /// <summary>
            /// Returns a single raw 16-bit value for one zone code, with no Zone structure.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagGetMeasurement", ExactSpelling=true)]
            public static extern Status GetMeasurement(byte zoneCode, out ushort value);

            [DllImport("MonoComm.dll", EntryPoint="McVagGetMeasurements", ExactSpelling=true)]
            static extern Status GetMeasurements(MeasurementMode measurementMode, out uint count, out IntPtr zonesPtr);

            /// <summary>
            /// The raw zone bytes of the current block (Mono Motronic basic settings).
            /// </summary>
            public static Status GetMeasurements(MeasurementMode measurementMode, ref byte[] zones)
            {
                uint count;
                IntPtr zonesPtr;

                Status status = GetMeasurements(measurementMode, out count, out zonesPtr);
                if (status == Status.Ok)
                {
                    // This uses the same reuse rule as ToStructures: the caller's buffer is kept
                    // when its length equals count, and a new one is made otherwise.
                    if (zones == null || zones.Length != count)
                        zones = new byte[count];
                    // Copies into the array that was just checked or made, so its length always
                    // equals count.
                    Marshal.Copy(zonesPtr, zones, 0, zones.Length);

                    // Frees the native block only on Ok. On any other status zones and zonesPtr
                    // are left untouched.
                    Free(zonesPtr);
                }

                return status;
            }

            /// <summary>
            /// Starts the next actuator of the unit's sequence; 0 is returned after the last one.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagTestActuator", ExactSpelling=true)]
            public static extern Status TestActuator(out ushort actuatorCode);

            /// <summary>
            /// Besides zones, the native call returns the channel's current adaption value through
            /// value.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagGetGroupAdaption", ExactSpelling=true)]
            static extern Status GetGroupAdaption(byte channel, out ushort value, out uint count, out IntPtr zonesPtr);

            public static Status GetGroupAdaption(byte channel, out ushort value, ref Zone[] zones)
            {
                uint count;
                IntPtr zonesPtr;

                // value is set by the native call whatever the status, so the out parameter is
                // always assigned.
                Status status = GetGroupAdaption(channel, out value, out count, out zonesPtr);
                if (status == Status.Ok)
                    ToStructures(count, zonesPtr, ref zones);

                return status;
            }

            [DllImport("MonoComm.dll", EntryPoint="McVagTestGroupAdaption", ExactSpelling=true)]
            static extern Status TestGroupAdaption(byte channel, ushort newValue, out ushort value, out uint count, out IntPtr zonesPtr);

            /// <summary>
            /// Sends newValue to the channel; value and zones come back from the native call, and
            /// on Ok the zones are copied.
            /// </summary>
            public static Status TestGroupAdaption(byte channel, ushort newValue, out ushort value, ref Zone[] zones)
            {
                uint count;
                IntPtr zonesPtr;

                Status status = TestGroupAdaption(channel, newValue, out value, out count, out zonesPtr);
                if (status == Status.Ok)
                    ToStructures(count, zonesPtr, ref zones);

                return status;
            }

            [DllImport("MonoComm.dll", EntryPoint="McVagSaveGroupAdaption", ExactSpelling=true)]
            static extern Status SaveGroupAdaption(uint workshopCode, byte channel, ushort newValue, out ushort value, out uint count, out IntPtr zonesPtr);

            /// <summary>
            /// Like TestGroupAdaption, but it also passes workshopCode, and the entry point is the
            /// save call.
            /// </summary>
            public static Status SaveGroupAdaption(uint workshopCode, byte channel, ushort newValue, out ushort value, ref Zone[] zones)
            {
                uint count;
                IntPtr zonesPtr;

                Status status = SaveGroupAdaption(workshopCode, channel, newValue, out value, out count, out zonesPtr);
                if (status == Status.Ok)
                    ToStructures(count, zonesPtr, ref zones);

                return status;
            }

            /// <summary>
            /// These three externs write into a buffer the caller supplies, not into
            /// native-allocated memory, so GetData frees the buffer with FreeHGlobal instead of
            /// Free.
            /// </summary>
            [DllImport("MonoComm.dll", EntryPoint="McVagGetRamData", ExactSpelling=true)]
            static extern Status GetRamData(ushort address, byte count, out byte checksum, IntPtr data);

            [DllImport("MonoComm.dll", EntryPoint="McVagGetEpromData", ExactSpelling=true)]
            static extern Status GetEpromData(ushort address, byte count, out byte checksum, IntPtr data);

            [DllImport("MonoComm.dll", EntryPoint="McVagGetEepromData", ExactSpelling=true)]
            static extern Status GetEepromData(ushort address, byte count, out byte checksum, IntPtr data);

            /// <summary>
            /// The delegate matches the three private extern signatures, so each can be passed to
            /// GetData as a method group.
            /// </summary>
            delegate Status ReadMemory(ushort address, byte count, out byte checksum, IntPtr data);

            /// <summary>
            /// The memory reads fill count bytes (at most data.Length) from address on; checksum
            /// is the sum of the bytes read.
            /// </summary>
            static Status GetData(ReadMemory readMemory, ushort address, byte count, out byte checksum, byte[] data)
            {
                // Math.Min resolves to its int overload, so the result is cast back to byte; a
                // request for 200 bytes into a 64-byte array becomes 64.
                count = (byte)Math.Min(count, data.Length);
                // Allocates count + 1 bytes of unmanaged memory, for example 65 for a 64-byte
                // read; only count bytes are copied back.
                IntPtr dataPtr = Marshal.AllocHGlobal(count + 1);
                try
                {
                    // The native call writes into dataPtr and sets checksum through the out
                    // parameter.
                    Status status = readMemory(address, count, out checksum, dataPtr);
                    if (status == Status.Ok)
                        Marshal.Copy(dataPtr, data, 0, count);
                    return status;
                }
                finally
                {
                    // The finally block frees the unmanaged buffer on every path, including when
                    // the copy or the native call throws.
                    Marshal.FreeHGlobal(dataPtr);
                }
            }

            public static Status GetRamData(ushort address, byte count, out byte checksum, byte[] data)
            {
                // The method group GetRamData binds to the private extern, because only its IntPtr
                // signature matches ReadMemory; this public byte[] overload does not.
                return GetData(GetRamData, address, count, out checksum, data);
            }

            public static Status GetEpromData(ushort address, byte count, out byte checksum, byte[] data)
            {
                return GetData(GetEpromData, address, count, out checksum, data);
            }

            public static Status GetEepromData(ushort address, byte count, out byte checksum, byte[] data)
            {
                return GetData(GetEepromData, address, count, out checksum, data);
            }

            //********************************************************************
            /// <summary>
            /// VAG control units over KW2000. StopCommunication is MonoComm.Iso's.
            /// </summary>
            public class Iso
            {
                /// <summary>
                /// [Flags] lets the bits combine. For example, 0x05 is Syncro | GroupMeasurements,
                /// and a single bit is tested with (capabilities &amp; Capabilities.ReadSingle) !=
                /// 0.
                /// </summary>
                [Flags]
                public enum Capabilities : uint
                {
                    None = 0,
                    Syncro = 0x01,
                    ClearAll = 0x02,
                    GroupMeasurements = 0x04,
                    Groups = GroupMeasurements,
                    ActuatorTest = 0x08,
                    Actuators = ActuatorTest,
                    ReadSingle = 0x10,
                    ClearSingle = 0x20
                }

                /// <summary>
                /// These values go to the native side unchanged as the session mode.
                /// </summary>
                public enum DiagnosticSessionMode : uint
                {
                    DefaultSession = 0x81,
                    ExtendedDiagnostics = 0x89
                }

                /// <summary>
                /// Start and GetFirstOrCurrent share 0, and Next and GetNextOrFirst share 1.
                /// </summary>
                public enum TestActuatorOption : uint
                {
                    Start = 0,
                    GetFirstOrCurrent = Start,
                    Next = 1,
                    GetNextOrFirst = Next
                }

                public enum DtcStatus : uint
                {
                    TestFailed = 0x01
                }

                /// <summary>
                /// Passed unchanged to the native DTC read and clear calls; AllGroups is 0.
                /// </summary>
                public enum DtcGroupCode : uint
                {
                    AllGroups = 0x0000,
                    EmissionsRelated = 0x0001
                }

                /// <summary>
                /// This has the same packed 8-byte layout as the two Fault types, so ToStructures
                /// reads DTC blocks with a stride of 8.
                /// </summary>
                [StructLayout(LayoutKind.Sequential, Pack=1, Size=8)]
                public struct Dtc
                {
                   public bool Sporadic;
                   public ushort Code;
                   public byte SubCode;
                }

                /// <summary>
                /// The ByValTStr fields are fixed ANSI character arrays stored inside the
                /// structure: 16 bytes, then 32, then three uints, 60 bytes in all. On the way in,
                /// each string is read up to its first zero byte.
                /// </summary>
                [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
                public struct IdentificationGeneral
                {
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)]
                    public string partNumber;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
                    public string partName;
                    public uint coding;
                    public uint workshopCode;
                    public uint importerCode;
                }

                /// <summary>
                /// The enum is written as MonoComm.Iso.StartCommType because, inside this class,
                /// the bare name Iso means Vag.Iso.
                /// </summary>
                [DllImport("MonoComm.dll", EntryPoint="McVagIsoStartCommunication", ExactSpelling=true)]
                public static extern Status StartCommunication(string portName, MonoComm.Iso.StartCommType startCommType, byte address, out uint blockCharTime);

                [DllImport("MonoComm.dll", EntryPoint="McVagIsoReadEcuIdentificationGeneral", ExactSpelling=true)]
                public static extern Status ReadEcuIdentificationGeneral(out IdentificationGeneral identificationGeneral);

                [DllImport("MonoComm.dll", EntryPoint="McVagIsoReadCapabilities", ExactSpelling=true)]
                public static extern Status ReadCapabilities(out Capabilities capabilities);

                [DllImport("MonoComm.dll", EntryPoint="McVagIsoStartDiagnosticSession", ExactSpelling=true)]
                public static extern Status StartDiagnosticSession(DiagnosticSessionMode diagnosticSessionMode);

                [DllImport("MonoComm.dll", EntryPoint="McVagIsoStopDiagnosticSession", ExactSpelling=true)]
                public static extern Status StopDiagnosticSession();

                /// <summary>
                /// Binds to the same native McIsoTesterPresent as MonoComm.Iso.TesterPresent, so
                /// the two calls are the same operation.
                /// </summary>
                [DllImport("MonoComm.dll", EntryPoint="McIsoTesterPresent", ExactSpelling=true)]
                public static extern Status TesterPresent();

                /// <summary>
                /// Clears stored DTCs for the group given, for example DtcGroupCode.AllGroups.
                /// </summary>
                [DllImport("MonoComm.dll", EntryPoint="McVagIsoClearDiagnosticInformationExtended", ExactSpelling=true)]
                public static extern Status ClearDiagnosticInformationExtended(DtcGroupCode dtcGroupCode);

                [DllImport("MonoComm.dll", EntryPoint="McVagIsoReadDtcByStatusExtended", ExactSpelling=true)]
                static extern Status ReadDtcByStatusExtended(DtcStatus dtcStatus, DtcGroupCode dtcGroupCode, out uint count, out IntPtr dtcsPtr);

                public static Status ReadDtcByStatusExtended(DtcStatus dtcStatus, DtcGroupCode dtcGroupCode, out Dtc[] dtcs)
                {
                    uint count;
                    IntPtr dtcsPtr;

                    // Setting dtcs to null first means ToStructures always allocates a fresh array
                    // of count entries, and on failure the caller gets null.
                    dtcs = null;
                    Status status = ReadDtcByStatusExtended(dtcStatus, dtcGroupCode, out count, out dtcsPtr);
                    if (status == Status.Ok)
                        ToStructures(count, dtcsPtr, ref dtcs);

                    return status;
                }

                [DllImport("MonoComm.dll", EntryPoint="McVagIsoReadFreezeFrameDataByDtc", ExactSpelling=true)]
                static extern Status ReadFreezeFrameDataByDtc(ushort code, out uint count, out IntPtr zonesPtr);

                public static Status ReadFreezeFrameDataByDtc(ushort code, out Zone[] zones)
                {
                    uint count;
                    IntPtr zonesPtr;

                    // As with the DTC read, zones starts as null, so a failure returns null and a
                    // success returns a new array.
                    zones = null;
                    Status status = ReadFreezeFrameDataByDtc(code, out count, out zonesPtr);
                    if (status == Status.Ok)
                        ToStructures(count, zonesPtr, ref zones);

                    return status;
                }

                [DllImport("MonoComm.dll", EntryPoint="McVagIsoReadDataByLocalId", ExactSpelling=true)]
                static extern Status ReadDataByLocalId(byte localId, out uint count, out IntPtr zonesPtr);

                /// <summary>
                /// Because the parameter is ref, a caller reading the same local id repeatedly can
                /// keep one array as long as the count does not change.
                /// </summary>
                public static Status ReadDataByLocalId(byte localId, ref Zone[] zones)
                {
                    uint count;
                    IntPtr zonesPtr;

                    Status status = ReadDataByLocalId(localId, out count, out zonesPtr);
                    if (status == Status.Ok)
                        ToStructures(count, zonesPtr, ref zones);

                    return status;
                }

                /// <summary>
                /// Takes only an option and returns no data; the zones are fetched separately
                /// through ReadActuatorData.
                /// </summary>
                [DllImport("MonoComm.dll", EntryPoint="McVagIsoTestActuator", ExactSpelling=true)]
                public static extern Status TestActuator(TestActuatorOption testActuatorOption);

                [DllImport("MonoComm.dll", EntryPoint="McVagIsoReadActuatorData", ExactSpelling=true)]
                static extern Status ReadActuatorData(out uint count, out IntPtr zonesPtr);

                /// <summary>
                /// zones[0].Int is the selected actuator's code; no zones means the sequence ended.
                /// </summary>
                public static Status ReadActuatorData(ref Zone[] zones)
                {
                    uint count;
                    IntPtr zonesPtr;

                    // On a failed status the caller's zones array is left as it was passed.
                    Status status = ReadActuatorData(out count, out zonesPtr);
                    if (status == Status.Ok)
                        ToStructures(count, zonesPtr, ref zones);

                    return status;
                }

                /// <summary>
                /// The private constructor prevents instantiation, as in the enclosing classes.
                /// </summary>
                private Iso()
                {
                }
            }

            private Vag()
            {
            }
        }

        /// <summary>
        /// The private constructor blocks instantiation; MonoComm only groups the static bindings
        /// and their nested types.
        /// </summary>
        private MonoComm()
        {
        }
    }
}
