using System;
using System.Collections;
using System.Runtime.InteropServices;
 
namespace MonoScan
{
    //************************************************************************
    public class MonoComm
    {
        public enum MessageLevel : uint
        {
            None = 0,
            Error = 1,
            Log0 = 2,
            Log1 = 3,
            Log2 = 4
        }

        public enum Status : uint
        {
            Ok                      = 0,
            /// <summary>
            /// The error codes count down from 0xFFFFFFFF, so each one is a negative value when
            /// read as a signed int.
            /// </summary>
            Error                   = 0xFFFFFFFF,
            ErrorImpl               = 0xFFFFFFFE,
            ErrorEcu                = 0xFFFFFFFD,
            ErrorConnect            = 0xFFFFFFFC,
            ErrorConnectPort        = 0xFFFFFFFB,
            ErrorConnectEcu         = 0xFFFFFFFA,
            ErrorConnectEcuEcho     = 0xFFFFFFF9,
            ErrorConnectAdapter     = 0xFFFFFFF8,
            ErrorConnectBlockIndex  = 0xFFFFFFF7,
        }

        public class Exception : System.Exception
       {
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

                // Codes without a name, including Ok, are shown as eight-digit hex, e.g.
                // 0xFFFFFFF6.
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
           public bool Sporadic;
           public ushort Code;
           public byte SubCode;
        }

        [DllImport("MonoComm.dll", EntryPoint="McConstruct", ExactSpelling=true)]
        public static extern Status Construct(IntPtr contextPtr, MessageHandlerDelegate messageHandlerDelegate);

        [DllImport("MonoComm.dll", EntryPoint="McDestruct", ExactSpelling=true)]
        public static extern void Destruct();

        [DllImport("MonoComm.dll", EntryPoint="McSetMessagesLevel", ExactSpelling=true)]
        public static extern void SetMessageLevel(MessageLevel messageLevel);

        [DllImport("MonoComm.dll", EntryPoint="McGetMessagesLevel", ExactSpelling=true)]
        public static extern MessageLevel GetMessageLevel();

        [DllImport("MonoComm.dll", EntryPoint="McConnect", ExactSpelling=true)]
        static extern Status Connect(string portName, uint baudRate, byte address, out IntPtr descriptionsPtr);

        public static Status Connect(string portName, uint baudRate, byte address, out string[] descriptions)
        {
            IntPtr descriptionsPtr;

            // On failure, descriptions is null rather than empty, so callers must check the status
            // first.
            Status status = Connect(portName, baudRate, address, out descriptionsPtr);
            if (status == Status.Ok)
            {
                ArrayList arrayList = new ArrayList();

                IntPtr stringPtr;

                // The native side returns a null-terminated array of string pointers. The running
                // count doubles as the slot index: with 8-byte pointers, the third string is read
                // at offset 2 * 8 = 16. Each string is copied into managed memory before it is
                // released with Free, so nothing references native memory afterwards.
                while ((stringPtr = Marshal.ReadIntPtr(descriptionsPtr, arrayList.Count * IntPtr.Size)) != IntPtr.Zero)
                {
                    string @string = Marshal.PtrToStringAnsi(stringPtr);
                    arrayList.Add(@string);

                    Free(stringPtr);
                }

                // The pointer array itself is released only after every string it points to has
                // been read and freed.
                Free(descriptionsPtr);

                descriptions = (string[])arrayList.ToArray(typeof(string));
            }
            else
                descriptions = null;

            return status;
        }

        [DllImport("MonoComm.dll", EntryPoint="McDisconnect", ExactSpelling=true)]
        public static extern void Disconnect();

        [DllImport("MonoComm.dll", EntryPoint="McGetMaxIdleInterval", ExactSpelling=true)]
        public static extern uint GetMaxIdleInterval();

        [DllImport("MonoComm.dll", EntryPoint="McIdle", ExactSpelling=true)]
        public static extern Status Idle();

        [DllImport("MonoComm.dll", EntryPoint="McGetDescriptions", ExactSpelling=true)]
        static extern Status GetDescriptions(out IntPtr descriptionsPtr);

        public static Status GetDescriptions(out string[] descriptions)
        {
            IntPtr descriptionsPtr;

            Status status = GetDescriptions(out descriptionsPtr);
            if (status == Status.Ok)
            {
                ArrayList arrayList = new ArrayList();

                IntPtr stringPtr;

                // This uses the same null-terminated pointer-array layout and release order as
                // Connect.
                while ((stringPtr = Marshal.ReadIntPtr(descriptionsPtr, arrayList.Count * IntPtr.Size)) != IntPtr.Zero)
                {
                    string @string = Marshal.PtrToStringAnsi(stringPtr);
                    arrayList.Add(@string);

                    Free(stringPtr);
                }

                Free(descriptionsPtr);

                descriptions = (string[])arrayList.ToArray(typeof(string));
            }
            else
                descriptions = null;

            return status;
        }

        [DllImport("MonoComm.dll", EntryPoint="McGetFaults", ExactSpelling=true)]
        static extern Status GetFaults(out uint count, out IntPtr faultsPtr);

        public static Status GetFaults(out Fault[] faults)
        {
            uint count;
            IntPtr faultsPtr;

            Status status = GetFaults(out count, out faultsPtr);
            if (status == Status.Ok)
             {
                 faults = new Fault[count];

                 Type faultType = typeof(Fault);

                 for (int i = 0; i < count; i++)
                 {
                     // Each element is located by a fixed stride from Marshal.SizeOf. Entry i
                     // starts at faultsPtr + i * 8.
                     IntPtr ptr = (IntPtr)(faultsPtr.ToInt32() + i * Marshal.SizeOf(faultType));
                     faults[i] = (Fault)Marshal.PtrToStructure(ptr, faultType);
                 }

                 // The block is released only after all count entries have been copied into the
                 // managed array.
                 Free(faultsPtr);
             }
             else
                faults = null;

             return status;
        }

        [DllImport("MonoComm.dll", EntryPoint="McClearFaults", ExactSpelling=true)]
        public static extern Status ClearFaults();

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
                Marshal.Copy(zonesPtr, zones, 0, zones.Length);

                Free(zonesPtr);
            }
            else
                zones = null;

            return status;
        }

        [DllImport("MonoComm.dll", EntryPoint="McGetBasicSettings", ExactSpelling=true)]
        static extern Status GetBasicSettings(uint count, [Out] byte[] zones);

        /// <summary>
        /// The caller allocates the buffer, and its length tells the native side how many zone
        /// bytes to fill.
        /// </summary>
        public static Status GetBasicSettings(byte[] zones)
        {
            return GetBasicSettings((uint)zones.Length, zones);
        }

        [DllImport("MonoComm.dll", EntryPoint="McTestActuator", ExactSpelling=true)]
        public static extern Status TestActuator(out ushort actuatorCode);

        [DllImport("MonoComm.dll", EntryPoint="McAllocate", ExactSpelling=true)]
        static extern IntPtr Allocate(IntPtr size);

        [DllImport("MonoComm.dll", EntryPoint="McFree", ExactSpelling=true)]
        static extern void Free(IntPtr buffer);

        private MonoComm()
        {
        }
    }
}
