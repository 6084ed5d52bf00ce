using System;
using System.Text;
using System.Runtime.InteropServices;

namespace TorveNor.Util
{
    /// <summary>
    /// Wraps the Windows Credential Manager for a single generic entry under CredentialTarget. The
    /// user name holds the account email, the blob holds the password and the comment holds the
    /// settings JSON.
    /// </summary>
    internal class CredentialManagement
    {
        /// <summary>
        /// Field order and types must match the native CREDENTIALW struct. CharSet.Unicode marshals
        /// the strings as UTF-16 for the W entry points. Reordering or retyping a field corrupts
        /// every read and write.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            //! Credential flags
            public uint Flags;

            //! Credential type
            /*!
              Set to either @CRED_TYPE_GENERIC or @CRED_TYPE_DOMAIN_PASSWORD
            */
            public uint Type;

            //! Target name for the credential
            /*!
              Name is used to uniquely identify the credential.
              For windows credentials Targetname contains MESSAGE_DIGEST_NAME
              as one of "microsoft_authentication_package_v1.0" or "Kerberos"
              For more information check Targetname parameter of CredWrite()
            */
            public string TargetName;

            //! Target comment
            public string Comment;

            //! Credential last write time
            /*!
              Not used in CredentialManagement
            */
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;

            //! Size of credential secret
            /*!
              Size of secret in bytes (not string length).
              Secret can have null characters and will not be terminated by any null characters
              thus we need to separately get the size of the secret stored
            */
            public uint CredentialBlobSize;

            //! Credential secret as blob
            /*!
              Pass the secret as char array in this blob. Set the size of the secret in @CredentialBlobSize
              The secret character are read from CredentialBlob and then use CredentialBlobSize to determine
              how many characters were read.
            */
            public IntPtr CredentialBlob;

            //! Credential presistance type
            /*!
              Credential persistance type. Possible values are
              1) @CRED_PERSIST_SESSION - persist till user logout
              2) @CRED_PERSIST_LOCAL_MACHINE - persist till uninstall or delete
              3) @CRED_PERSIST_ENTERPRISE - use roaming profiles
              @CRED_PERSIST_ENTERPRISE requires domain
              @CRED_PERSIST_LOCAL_MACHINE works well for app uninstall too
              Suggested value is @CRED_PERSIST_LOCAL_MACHINE
            */
            public uint Persist;

            //! Credential attribute count
            /*!
              Not used in CredentialManagement
            */
            public uint AttributeCount;

            //! Credential attributes
            /*!
              Not used in CredentialManagement
            */
            public IntPtr Attributes;

            //! Target alias
            /*!
              Not used in CredentialManagement
            */
            public string TargetAlias;

            //! Credential account username
            /*!
              This is the name of account for which credential is stored
            */
            public string UserName;
        }

        /*!
          Target name used for storing credentials in credential manager
        */
        private const string CredentialTarget = "RENDAZO.TorveNor";


        /*!
          Windows API to save credentials. More information at
          https://learn.microsoft.com/en-us/windows/win32/api/wincred/nf-wincred-credwritew
        */
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredWriteW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] UInt32 flags);

        /*!
          Windows API to read saved credentials. More information at https://learn.microsoft.com/en-us/windows/win32/api/wincred/nf-wincred-credreadw
        */
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredReadW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);

        /*!
          Windows API to delete a saved credential. More information at https://learn.microsoft.com/en-us/windows/win32/api/wincred/nf-wincred-creddeletew
        */
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredDeleteW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CredDelete(string target, int type, int flags);

        /*!
          Windows API to free memory associated with read credentials. More information at https://learn.microsoft.com/en-us/windows/win32/api/wincred/nf-wincred-credfree
        */
        [DllImport("advapi32.dll")]
        private static extern void CredFree([In] IntPtr buffer);

        /// <summary>
        /// These must equal the Win32 constant values. Save, Load and Delete all use the generic
        /// type, so an entry stored under any other type is never found.
        /// </summary>
        private const int CRED_TYPE_GENERIC = 1;
        private const int CRED_PERSIST_LOCAL_MACHINE = 2;

        /*!
          Method to save credentials for storing in credential manager.
          \param[in] username Account username whose credentials are being stored
          \param[in] secret Password or secret of the account
          \param[in] comment Comment about the credential
        */
        public static void Save(string username, string secret, string comment)
        {
            // The blob holds UTF-16 bytes, two per character, so "abc" becomes 6 bytes. Load
            // halves the size to get 3 characters back.
            byte[] byteArray = Encoding.Unicode.GetBytes(secret);
            // The limit is checked before any unmanaged memory is allocated.
            if (byteArray.Length > 512)
                throw new ArgumentOutOfRangeException("secret", "Credential trop long (max 512 bytes)");

            // Writing with the same target name and type replaces any existing entry, so only one
            // account is ever stored.
            CREDENTIAL credential = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                TargetName = CredentialTarget,
                UserName = username,
                CredentialBlobSize = (uint)byteArray.Length,
                CredentialBlob = Marshal.AllocCoTaskMem(byteArray.Length),
                Comment = comment
            };
            // The struct carries only a pointer, so the bytes must be in unmanaged memory before
            // CredWrite reads them.
            Marshal.Copy(byteArray, 0, credential.CredentialBlob, byteArray.Length);
            if (!CredWrite(ref credential, 0))
                throw new InvalidOperationException("CredWrite failed");
            // CredWrite has already copied the blob, so it can be released here.
            Marshal.FreeCoTaskMem(credential.CredentialBlob);
        }

        /*!
          Method to read the saved credential.
          \returns Returns the username, the secret and the comment stored with the credential
        */
        public static (string username, string password, string comment)? Load()
        {
            // A false result, whether because nothing is stored or because of another error, makes
            // Load return null.
            IntPtr credPtr;
            if (!CredRead(CredentialTarget, CRED_TYPE_GENERIC, 0, out credPtr))
                return null;

            string username = "";
            string password = "";
            string comment = "";
            try
            {
                // Marshaling copies the native strings into managed strings, so the values stay
                // valid after CredFree.
                CREDENTIAL credential = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                username = credential.UserName;
                // The size is in bytes and the string length is in characters. For example, 6
                // bytes gives 3 UTF-16 characters.
                password = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
                comment = credential.Comment;
            }
            finally
            {
                // The buffer comes from CredRead and must be released with CredFree. Doing it in
                // finally releases it even if marshaling throws.
                CredFree(credPtr);
            }
            return (username, password, comment);
        }

        /*!
          Method to delete saved credential from windows manager
        */
        public static void Delete()
        {
            // The result is ignored, so deleting when nothing is stored does not throw.
            CredDelete(CredentialTarget, CRED_TYPE_GENERIC, 0);
        }
    }
}
