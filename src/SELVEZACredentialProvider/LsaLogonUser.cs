/*
 * Declares Win32 and LSA entry points for packing credentials, logging on and connecting to the
 * LSA, plus the structs and enums those calls exchange. The string structs copy a .NET string into
 * unmanaged COM task memory, which stays allocated until Dispose. ANSI_STRING_WRAPPER keeps one
 * such struct in a class field so it can be disposed with using and passed by ref to
 * LsaLookupAuthenticationPackage. The secur32 calls return NTSTATUS as uint, and
 * LsaNtStatusToWinError turns that into a Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SELVEZA.CredentialProvider
{
    public static class LsaLogonUser
    {
        [DllImport("credui.dll", EntryPoint = "CredPackAuthenticationBuffer", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredPackAuthenticationBuffer(int flags, string userName, string password, IntPtr packedCredentials, ref int packedCredentialsSize);

        /// <summary>
        /// Same entry point taking raw pointers, for names and passwords already in unmanaged
        /// memory. Both overloads read and update the buffer size through packedCredentialsSize.
        /// </summary>
        [DllImport("credui.dll", EntryPoint = "CredPackAuthenticationBuffer", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredPackAuthenticationBuffer(int flags, IntPtr userName, IntPtr password, IntPtr packedCredentials, ref int packedCredentialsSize);

        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
        internal static extern bool LogonUser(string userName, string domain, string password, LogonTypes logonType, LogonProviders logonProvider, out IntPtr token);

        /// <summary>
        /// Gives an LSA handle without registering a logon process. The handle is released with
        /// LsaDeregisterLogonProcess.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint = "LsaConnectUntrusted")]
        internal static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll", EntryPoint = "LsaLookupAuthenticationPackage")]
        internal static extern uint LsaLookupAuthenticationPackage([In] IntPtr lsaHandle, [In] ref ANSI_STRING packageName, out uint authenticationPackage);

        [DllImport("secur32.dll", EntryPoint = "LsaDeregisterLogonProcess")]
        internal static extern uint LsaDeregisterLogonProcess([In] IntPtr lsaHandle);

        [DllImport("advapi32.dll", EntryPoint = "LsaNtStatusToWinError", CharSet = CharSet.Auto)]
        internal static extern int LsaNtStatusToWinError(uint status);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UNICODE_STRING
        {
            /// <summary>
            /// Length and MaxLength hold value.Length cast to ushort, so a count above 65535 wraps.
            /// A null value throws at value.Length.
            /// </summary>
            public ushort Length;
            public ushort MaxLength;
            public IntPtr Buffer;

            public UNICODE_STRING(string value)
            {
                this.Length = (ushort)value.Length;
                this.MaxLength = (ushort)value.Length;
                this.Buffer = Marshal.StringToCoTaskMemUni(value);
            }

            public override string ToString()
            {
                return Marshal.PtrToStringUni(this.Buffer);
            }

            /// <summary>
            /// Frees the buffer and zeroes the pointer, so a second call on the same variable does
            /// nothing. Copies of the struct share Buffer, so only one copy should be disposed. The
            /// struct does not implement IDisposable and cannot sit in a using block.
            /// </summary>
            public void Dispose()
            {
                if (this.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(this.Buffer);
                    this.Buffer = IntPtr.Zero;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ANSI_STRING : IDisposable
        {
            public ushort Length;
            public ushort MaxLength;
            public IntPtr Buffer;

            /// <summary>
            /// The buffer holds the string in the system ANSI code page, the form
            /// LsaLookupAuthenticationPackage reads for the package name.
            /// </summary>
            public ANSI_STRING(string value)
            {
                this.Length = (ushort)value.Length;
                this.MaxLength = (ushort)value.Length;
                this.Buffer = Marshal.StringToCoTaskMemAnsi(value);
            }

            public override string ToString()
            {
                return Marshal.PtrToStringAnsi(this.Buffer);
            }

            public void Dispose()
            {
                if (this.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(this.Buffer);
                    this.Buffer = IntPtr.Zero;
                }
            }
        }

        public class ANSI_STRING_WRAPPER : IDisposable
        {
            /// <summary>
            /// A public field rather than a property, so callers can pass it by ref and Dispose
            /// acts on the stored struct, not on a copy.
            /// </summary>
            public LsaLogonUser.ANSI_STRING _content;

            public ANSI_STRING_WRAPPER(string value)
            {
                _content = new LsaLogonUser.ANSI_STRING(value);
            }

            public void Dispose()
            {
                _content.Dispose();
            }
        }

        internal enum KERB_LOGON_SUBMIT_TYPE
        {
            KerbInteractiveLogon = 0x00000002,
            KerbSmartCardLogon = 0x00000006,
            KerbWorkstationUnlockLogon = 0x00000007,
            KerbSmartCardUnlockLogon = 0x00000008,
            KerbProxyLogon = 0x00000009,
            KerbTicketLogon = 0x0000000A,
            KerbTicketUnlockLogon = 0x0000000B,
            KerbS4ULogon = 0x0000000C,
            KerbCertificateLogon = 0x0000000D,
            KerbCertificateS4ULogon = 0x0000000E,
            KerbCertificateUnlockLogon = 0x0000000F,
        }

        internal enum LogonProviders : uint
        {
            Default = 0,                 // Use the standard logon provider for the system.
            /// <summary>
            /// Values follow implicitly: WinNT35 is 1, WinNT40 is 2 and WinNT50 is 3.
            /// </summary>
            WinNT35,                     // Use the Microsoft Windows NT 3.5 logon provider.
            WinNT40,                     // Use the Microsoft Windows NT 4.0 logon provider.
            WinNT50                      // Use the Microsoft Windows NT 5.0 logon provider.
        }

        internal enum LogonTypes : uint
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            Unlock = 7,
            /// <summary>
            /// Takes the next values implicitly: NetworkCleartext is 8 and NewCredentials is 9.
            /// </summary>
            NetworkCleartext,
            NewCredentials
        }

        internal enum LsaErrorCodes
        {
            SUCCESS = 0,                     // The call completed successfully.
            /// <summary>
            /// 122 is the Win32 code a size query reports when packedCredentialsSize is too small.
            /// </summary>
            ERROR_INSUFFICIENT_BUFFER = 122  // The buffer was not large enough.
        }

        /// <summary>
        /// Field order matters: native code reads LogonType followed by three counted strings in
        /// this sequential layout.
        /// </summary>
        internal struct KerbInteractiveLogon2
        {
            public KERB_LOGON_SUBMIT_TYPE LogonType;
            public UNICODE_STRING LogonDomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Password;
        }

        /// <summary>
        /// A 64-bit logon id split into two 32-bit halves, low part first.
        /// </summary>
        internal struct Luid
        {
            public uint LowPart;
            public uint HighPart;
        }

        /// <summary>
        /// The unlock form: interactive logon data followed by a logon id.
        /// </summary>
        internal struct KerbInteractiveUnlockLogon
        {
            public KerbInteractiveLogon2 LogonInfo;
            public Luid LogonId;
        }
    }
}
