/*
 * Wraps a native Crypto.dll that encrypts, decrypts, signs and verifies files, and converts
 * between binary files and a text armor of base64 lines framed by "----- BEGIN PKCS7" and "-----
 * END PKCS7" marker lines. Each crypto wrapper follows the same sequence. It rejects a null or
 * empty name or key with -2 and makes no native call. It turns name and key into zero-terminated
 * ASCII bytes and sets up an unmanaged slot for a BSTR error message. It then calls the native
 * function and maps its return code: -1 gives a fixed text, 0 reads the BSTR, and any other value
 * counts as success. Unmanaged memory is released in a finally block. GetCertContextFromHash
 * supplies the certificate contexts that the encrypt wrapper passes to the native code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using TalneTro;
using System.IO;

namespace CryptoDllMarshallNew
{
    /// <summary>
    /// Holds only static members: the native imports, the certificate lookup helper, the managed
    /// wrappers around each import, and the armor encode and decode routines.
    /// </summary>
    class DllWrapper
    {
        #region CryptoApi Wrapper

        /// <summary>
        /// Receives an array of certificate context pointers and their count. ErrMsg points to a
        /// pointer-sized slot that the wrapper reads back as a BSTR when the call returns 0. The
        /// wrappers pass name and key as zero-terminated ASCII byte arrays.
        /// </summary>
        [DllImport("Crypto.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int EncryptMessage(
            [In] IntPtr[] pRecipientCerts,
            [In] UInt32 dwRecepientCnt,
            [In] string lpInputFileName,
            [In] string lpOutputFileName,
            [Out] IntPtr ErrMsg,
            [In] byte[] name,
            [In] byte[] key);

        /// <summary>
        /// The decryptor certificate comes back as a SAFEARRAY of unsigned bytes, which is
        /// marshalled to a managed byte array. recepientsCount points to an int slot that the
        /// wrapper reads only when the call succeeds.
        /// </summary>
        [DllImport("Crypto.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DecryptMessage(
            [In] string lpCertStoreName,
            [In] string lpInputFileName,
            [In] string lpOutputFileName,
            [Out] IntPtr ErrMsg,
            [Out] IntPtr recepientsCount,
            [Out][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] decryptorCert,
            [In] byte[] name,
            [In] byte[] key);

        /// <summary>
        /// The certificate hash is passed as a raw pointer plus its length, so the caller must keep
        /// that memory alive for the whole call.
        /// </summary>
        [DllImport("Crypto.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int SignMessage(
            [In]  string lpCertStoreName,
            [In] IntPtr pbCertHash,
            [In] UInt32 dwCertHashLen,
            [In] string lpInputFileName,
            [In] string lpOutputFileName,
            [Out] IntPtr ErrMsg,
            [In] byte[] name,
            [In] byte[] key);

        /// <summary>
        /// ValidationResult points to an int slot that the wrapper reads back only on success. The
        /// signer certificate arrives as a byte SAFEARRAY.
        /// </summary>
        [DllImport("Crypto.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int VerifySignature(
            [In]  string lpCertStoreName,
            [In]  string lpInputFileName,
            [In]  string lpOutputFileName,
            [Out] IntPtr ErrMsg,
            [Out] IntPtr ValidationResult,
            [Out][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] signerCert,
            [In] byte[] name,
            [In] byte[] key);

        /// <summary>
        /// Takes only the zero-terminated ASCII name and key. CheckRegistrationWrapper builds those
        /// buffers.
        /// </summary>
        [DllImport("Crypto.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int CheckRegistration([In] byte[] name, [In] byte[] key);
        #endregion

        #region Auxillary Functions
        /// <summary>
        /// Opens the named system store of the current user and returns a handle to the first
        /// certificate whose CERT_ID matches certHash. Returns null if the store cannot be opened
        /// or nothing matches. The store, the hash buffer and the CERT_ID buffer are released on
        /// both paths. Only the certificate context is passed out, and the caller must dispose it
        /// to free it through CertFreeCertificateContext.
        /// </summary>
        public static UnmanagedHandle<IntPtr> GetCertContextFromHash(byte[] certHash, String storeName)
        {
            UnmanagedHandle<IntPtr> certContext = null;

            IntPtr storeHandle = Win32Api.CertOpenStore(
                new IntPtr((int)Win32Api.CertStoreProvider.CERT_STORE_PROV_SYSTEM),
                0,
                IntPtr.Zero,
                (int)Win32Api.CertStoreHigh.CERT_SYSTEM_STORE_CURRENT_USER,
                storeName
                );
            // Nothing has been allocated yet, so returning here needs no cleanup.
            if (storeHandle == IntPtr.Zero)
            {
                return null;
            }
            UnmanagedHandle<IntPtr> certStore = new UnmanagedHandle<IntPtr>(new CloseHandleAction<IntPtr>(new CloseHandleAction<IntPtr>.CloseHandleDwordDelegateAction<IntPtr>(Win32Api.CertCloseStore), 0), storeHandle);
            Win32Api.CRYPT_HASH_BLOB certHashBlob = new Win32Api.CRYPT_HASH_BLOB();

            // The blob holds a raw pointer, so the managed hash bytes are copied into unmanaged
            // memory that stays put during the search.
            IntPtr certHashPointer = Marshal.AllocHGlobal(certHash.Length);//Allocated memory must be freed.
            UnmanagedHandle<IntPtr> certHashHandle = new UnmanagedHandle<IntPtr>(new CloseHandleAction<IntPtr>(new CloseHandleAction<IntPtr>.MarshalFreeHandleDelegateAction<IntPtr>(Marshal.FreeHGlobal)), certHashPointer);
            Marshal.Copy(certHash, 0, (IntPtr)certHashHandle, certHash.Length);
            certHashBlob.cbData = certHash.Length;
            certHashBlob.pbData = (IntPtr)certHashHandle;
            // The hash blob is placed in the CERT_ID through its KeyId field, with dwIdChoice set
            // to 3.
            Win32Api.CERT_ID certID = new Win32Api.CERT_ID();
            certID.dwIdChoice = 3;
            certID.KeyId = certHashBlob;
            // 0x10 << 0x10 = 0x100000 (1048576), CERT_FIND_CERT_ID, which is the find type passed
            // to CertFindCertificateInStore.
            int dwFindType = 0x10 << 0x10;
            // CertFindCertificateInStore takes its find parameter by pointer, so the CERT_ID is
            // marshalled into its own unmanaged buffer.
            IntPtr certIDPointer = Marshal.AllocHGlobal(Marshal.SizeOf(certID));//Allocated memory must be freed.
            UnmanagedHandle<IntPtr> certIDHandle = new UnmanagedHandle<IntPtr>(new CloseHandleAction<IntPtr>(new CloseHandleAction<IntPtr>.MarshalFreeHandleDelegateAction<IntPtr>(Marshal.FreeHGlobal)), certIDPointer);
            // fDeleteOld is false because the buffer has just come from AllocHGlobal and holds no
            // earlier structure to release.
            Marshal.StructureToPtr(certID, (IntPtr)certIDHandle, false);

            // A zero previous-context argument starts the search at the beginning of the store, so
            // the first match is returned.
            IntPtr certContextPointer = Win32Api.CertFindCertificateInStore(
                (IntPtr)certStore,
                Win32Api.X509_ASN_ENCODING | Win32Api.PKCS_7_ASN_ENCODING,
                0,
                dwFindType,
                (IntPtr)certIDHandle,
                new IntPtr(0)
                );
            // Lookup failed, so every temporary resource is released before returning null.
            if (certContextPointer == IntPtr.Zero)
            {
                certStore.Dispose();
                certHashHandle.Dispose();
                certIDHandle.Dispose();
                return null;
            }

            // Ownership of the found context moves into this handle. The temporary resources below
            // are still released, while the context stays with the caller.
            certContext = new UnmanagedHandle<IntPtr>(new CloseHandleAction<IntPtr>(new CloseHandleAction<IntPtr>.CloseHandleDelegateAction<IntPtr>(Win32Api.CertFreeCertificateContext)), certContextPointer);
            certStore.Dispose();
            certHashHandle.Dispose();
            certIDHandle.Dispose();
            return certContext;
        }
        #endregion

        #region Registration check wrapper.___________________
        /// <summary>
        /// Converts name and key to ASCII and appends a zero byte to each, then calls the native
        /// check. For example, "Ab" becomes {0x41, 0x62, 0x00}. Characters outside ASCII are
        /// encoded as '?'. Unlike the other wrappers, this one does no null or empty check, so a
        /// null argument makes GetBytes throw ArgumentNullException.
        /// </summary>
        public static int CheckRegistrationWrapper(
            string     name,
            string     key)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] nameBytes = encoding.GetBytes(name);
            byte[] keyBytes = encoding.GetBytes(key);

            byte[] nameBytesZ = new byte[nameBytes.Length + 1];
            System.Buffer.BlockCopy(nameBytes, 0, nameBytesZ, 0, nameBytes.Length);
            nameBytesZ[nameBytes.Length] = 0;
            byte[] keyBytesZ = new byte[keyBytes.Length + 1];
            System.Buffer.BlockCopy(keyBytes, 0, keyBytesZ, 0, keyBytes.Length);
            keyBytesZ[keyBytes.Length] = 0;

            return CheckRegistration(nameBytesZ, keyBytesZ);
        }
        #endregion

        #region Wrappers for crypto.dll functions.___________________

        /// <summary>
        /// Pairs a certificate hash with the name of the store to search. EncryptMessageWrapper
        /// builds one recipient from each entry. The hash array is kept by reference as passed in.
        /// </summary>
        public class CertHashInfo
        {
            private byte[] _certHash;
            private string _storeName;

            public CertHashInfo(byte[] CertHash, string StoreName)
            {
                _certHash = CertHash;
                _storeName = StoreName;
            }

            public byte[] CertHash
            {
                get { return _certHash; }
            }

            public string StoreName
            {
                get { return _storeName; }
            }
        }

        /// <summary>
        /// Returns -2 with an empty ErrMsg if name or key is null or empty. If any recipient
        /// certificate cannot be found, it returns 0 with the fixed text "Fail to marshal ErrMsg
        /// parametr" and never calls the native code. Otherwise it returns the native result, with
        /// ErrMsg filled as the switch below describes. An empty Certs list reaches the native call
        /// with a count of 0.
        /// </summary>
        public static int EncryptMessageWrapper(
            List<CertHashInfo> Certs,
            string InputFileName,
            string OutputFileName,
            out String ErrMsg,
            string name,
            string key)
        {
            if(string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                ErrMsg = "";
                return -2;
            }

            // These are parallel arrays: the raw pointers go to the native call, and the handles
            // keep each context alive until the finally block disposes it.
            IntPtr[] recipientCerts = new IntPtr[Certs.Count];
            // The contexts are freed once the library has used them, or when a lookup fails.
            UnmanagedHandle<IntPtr>[] recipientHandles = new UnmanagedHandle<IntPtr>[Certs.Count];

            // For example, with three entries where the second lookup fails, the inner loop
            // disposes only index 0 and the method returns 0.
            for (int i = 0; i < Certs.Count; i++)
            {
                UnmanagedHandle<IntPtr> recipientCert = GetCertContextFromHash(Certs[i].CertHash, Certs[i].StoreName);
                if (recipientCert == null)
                {
                    for (int j = 0; j < i; j++)
                        recipientHandles[j].Dispose();
                    ErrMsg = "Fail to marshal ErrMsg parametr";
                    return 0;
                }
                recipientHandles[i] = recipientCert;
                recipientCerts[i] = (IntPtr)recipientCert;
            }

            // Marshal.StringToBSTR(null) yields IntPtr.Zero, so the slot starts out holding a null
            // BSTR pointer.
            IntPtr pErrMsgTmpPointer = Marshal.StringToBSTR(null);//Allocated memory must be freed.
            // The slot is pointer-sized (4 or 8 bytes) because the native side receives the
            // address of a BSTR pointer.
            IntPtr pErrMsgPointer = Marshal.AllocHGlobal(Marshal.SizeOf(pErrMsgTmpPointer));

            try
            {
                Marshal.StructureToPtr(pErrMsgTmpPointer, pErrMsgPointer, true);

                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] nameBytes = encoding.GetBytes(name);
                byte[] keyBytes = encoding.GetBytes(key);

                byte[] nameBytesZ = new byte[nameBytes.Length + 1];
                System.Buffer.BlockCopy(nameBytes, 0, nameBytesZ, 0, nameBytes.Length);
                nameBytesZ[nameBytes.Length] = 0;
                byte[] keyBytesZ = new byte[keyBytes.Length + 1];
                System.Buffer.BlockCopy(keyBytes, 0, keyBytesZ, 0, keyBytes.Length);
                keyBytesZ[keyBytes.Length] = 0;

                int retnValue = EncryptMessage(recipientCerts, (UInt32)Certs.Count, InputFileName, OutputFileName, pErrMsgPointer, nameBytesZ, keyBytesZ);
                // -1 gets a fixed message. 0 reads the BSTR left in the slot, falling back to
                // "unmarshall of error message failed" when the pointer is zero or the string
                // empty. Any other code is treated as success with an empty message.
                switch (retnValue)
                {
                    case -1:
                        {
                            ErrMsg = "Fail to marshal ErrMsg parametr";
                        } break;
                    case 0:
                        {
                            String sErrMsg = "unmarshall of error message failed";
                            IntPtr pErrMsgTmpIPointer = (IntPtr)Marshal.PtrToStructure(pErrMsgPointer, typeof(IntPtr));
                            if (pErrMsgTmpIPointer != IntPtr.Zero)
                            {
                                string temp = Marshal.PtrToStringBSTR(pErrMsgTmpIPointer);
                                sErrMsg = (String.IsNullOrEmpty(temp)) ? sErrMsg : temp;
                            }
                            ErrMsg = sErrMsg;
                        } break;
                    default:
                        {
                            ErrMsg = "";
                        } break;
                }
                return retnValue;
            }
            finally
            {
                // The slot is read again because the native call may have replaced the null
                // pointer put there earlier. That BSTR is freed before the slot itself, and then
                // every recipient context is disposed.
                IntPtr pErrMsgTmpIPointer = (IntPtr)Marshal.PtrToStructure(pErrMsgPointer, typeof(IntPtr));//Allocated memory must be freed.
                Marshal.FreeBSTR(pErrMsgTmpIPointer);
                Marshal.FreeHGlobal(pErrMsgPointer);
                foreach (UnmanagedHandle<IntPtr> recipientHandle in recipientHandles)
                    recipientHandle.Dispose();
            }
        }

        /// <summary>
        /// Returns -2 with all outputs defaulted if name or key is null or empty. recepientsCount
        /// is read back only on a success code and stays 0 after -1 or 0. decryptorCert is whatever
        /// the native call returned through its SAFEARRAY out parameter.
        /// </summary>
        public static int DecryptMessageWrapper(
            string CertStoreName,
            string InputFileName,
            string OutputFileName,
            out string ErrMsg,
            out int recepientsCount,
            out byte[] decryptorCert,
            string name,
            string key)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                recepientsCount = 0;
                decryptorCert = null;
                ErrMsg = "";
                return -2;
            }
            decryptorCert = null;
            recepientsCount = 0;
            // A 4-byte unmanaged int slot, set to 0, through which the native code reports the
            // recipient count.
            IntPtr pRecepientsCountPointer = Marshal.AllocHGlobal(Marshal.SizeOf(recepientsCount));//Allocated memory must be freed.
            Marshal.StructureToPtr(recepientsCount, pRecepientsCountPointer, true);

            IntPtr pErrMsgTmpPointer = Marshal.StringToBSTR(null);//Allocated memory must be freed.
            IntPtr pErrMsgPointer = Marshal.AllocHGlobal(Marshal.SizeOf(pErrMsgTmpPointer));
            try
            {
                Marshal.StructureToPtr(pErrMsgTmpPointer, pErrMsgPointer, true);

                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] nameBytes = encoding.GetBytes(name);
                byte[] keyBytes = encoding.GetBytes(key);

                byte[] nameBytesZ = new byte[nameBytes.Length + 1];
                System.Buffer.BlockCopy(nameBytes, 0, nameBytesZ, 0, nameBytes.Length);
                nameBytesZ[nameBytes.Length] = 0;
                byte[] keyBytesZ = new byte[keyBytes.Length + 1];
                System.Buffer.BlockCopy(keyBytes, 0, keyBytesZ, 0, keyBytes.Length);
                keyBytesZ[keyBytes.Length] = 0;

                int retnValue = DecryptMessage(CertStoreName, InputFileName, OutputFileName, pErrMsgPointer, pRecepientsCountPointer, out decryptorCert, nameBytesZ, keyBytesZ);
                // Same code mapping as in EncryptMessageWrapper. The recipient count is copied out
                // only in the success branch.
                switch (retnValue)
                {
                    case -1:
                        {
                            ErrMsg = "Fail to marshal ErrMsg parametr";
                        } break;
                    case 0:
                        {
                            String sErrMsg = "unmarshall of error message failed";
                            IntPtr pErrMsgTmpIPointer = (IntPtr)Marshal.PtrToStructure(pErrMsgPointer, typeof(IntPtr));
                            if (pErrMsgTmpIPointer != IntPtr.Zero)
                            {
                                string temp = Marshal.PtrToStringBSTR(pErrMsgTmpIPointer);
                                sErrMsg = (String.IsNullOrEmpty(temp)) ? sErrMsg : temp;
                            }
                            ErrMsg = sErrMsg;
                        } break;
                    default:
                        {
                            ErrMsg = "";
                            recepientsCount = (int)(Marshal.PtrToStructure(pRecepientsCountPointer, typeof(int)));
                        } break;
                }
                return retnValue;
            }
            finally
            {
                // Frees the BSTR the slot points to, then the slot, then the count slot. All three
                // are allocated before the try, so they are released whatever the return path.
                IntPtr pErrMsgTmpIPointer = (IntPtr)Marshal.PtrToStructure(pErrMsgPointer, typeof(IntPtr));//Allocated memory must be freed.
                Marshal.FreeBSTR(pErrMsgTmpIPointer);
                Marshal.FreeHGlobal(pErrMsgPointer);
                Marshal.FreeHGlobal(pRecepientsCountPointer);
            }
        }


        /// <summary>
        /// Returns -2 if name or key is null or empty. CertHash must not be null, because its
        /// length is read before the try block. The hash is copied to unmanaged memory because the
        /// import takes a pointer and a length, not a managed array.
        /// </summary>
        public static int SignMessageWrapper(
            string CertStoreName,
            byte[] CertHash,
            string InputFileName,
            string OutputFileName,
            out string ErrMsg,
            string name,
            string key)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                ErrMsg = "";
                return -2;
            }
            IntPtr pCertHash = Marshal.AllocHGlobal(CertHash.Length);//Allocated memory must be freed.
            Marshal.Copy(CertHash, 0, pCertHash, CertHash.Length);

            IntPtr pErrMsgTmpPointer = Marshal.StringToBSTR(null);//Allocated memory must be freed.
            IntPtr pErrMsgPointer = Marshal.AllocHGlobal(Marshal.SizeOf(pErrMsgTmpPointer));

            try
            {
                Marshal.StructureToPtr(pErrMsgTmpPointer, pErrMsgPointer, true);

                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] nameBytes = encoding.GetBytes(name);
                byte[] keyBytes = encoding.GetBytes(key);

                byte[] nameBytesZ = new byte[nameBytes.Length + 1];
                System.Buffer.BlockCopy(nameBytes, 0, nameBytesZ, 0, nameBytes.Length);
                nameBytesZ[nameBytes.Length] = 0;
                byte[] keyBytesZ = new byte[keyBytes.Length + 1];
                System.Buffer.BlockCopy(keyBytes, 0, keyBytesZ, 0, keyBytes.Length);
                keyBytesZ[keyBytes.Length] = 0;

                int retnValue = SignMessage(CertStoreName, pCertHash, (UInt32)CertHash.Length, InputFileName, OutputFileName, pErrMsgPointer, nameBytesZ, keyBytesZ);
                // -1 gives a fixed message, 0 reads the native BSTR or falls back to a default,
                // and any other value is success with an empty message.
                switch (retnValue)
                {
                    case -1:
                        {
                            ErrMsg = "Fail to marshal ErrMsg parametr";
                        } break;
                    case 0:
                        {
                            String sErrMsg = "unmarshall of error message failed";
                            IntPtr pErrMsgTmpIPointer = (IntPtr)Marshal.PtrToStructure(pErrMsgPointer, typeof(IntPtr));
                            if (pErrMsgTmpIPointer != IntPtr.Zero)
                            {
                                string temp = Marshal.PtrToStringBSTR(pErrMsgTmpIPointer);
                                sErrMsg = (String.IsNullOrEmpty(temp)) ? sErrMsg : temp;
                            }
                            ErrMsg = sErrMsg;
                        } break;
                    default:
                        {
                            ErrMsg = "";
                        } break;
                }
                return retnValue;
            }
            finally
            {
                // The hash copy is freed here together with the error-message BSTR and its slot.
                IntPtr pErrMsgTmpIPointer = (IntPtr)Marshal.PtrToStructure(pErrMsgPointer, typeof(IntPtr));//Allocated memory must be freed.
                Marshal.FreeBSTR(pErrMsgTmpIPointer);
                Marshal.FreeHGlobal(pErrMsgPointer);
                Marshal.FreeHGlobal(pCertHash);
            }
        }

        /// <summary>
        /// Returns -2 with ValidationResult 0 and a null signerCert if name or key is null or
        /// empty. ValidationResult is copied from its unmanaged int slot only on a success code, so
        /// it stays 0 after -1 or 0.
        /// </summary>
        public static int VerifySignatureWrapper(
            string CertStoreName,
            string InputFileName,
            string OutputFileName,
            out string ErrMsg,
            out int ValidationResult,
            out byte[] signerCert,
            string name,
            string key)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                ErrMsg = "";
                ValidationResult = 0;
                signerCert = null;
                return -2;
            }
            ValidationResult = 0;
            // A 4-byte int slot, set to 0 before the call, through which the native code reports
            // the validation result.
            IntPtr pValidationResultPointer = Marshal.AllocHGlobal(Marshal.SizeOf(ValidationResult));//Allocated memory must be freed.
            Marshal.StructureToPtr(ValidationResult, pValidationResultPointer, true);

            IntPtr pErrMsgTmpPointer = Marshal.StringToBSTR(null);//Allocated memory must be freed.
            IntPtr pErrMsgPointer = Marshal.AllocHGlobal(Marshal.SizeOf(pErrMsgTmpPointer));

            try
            {
                Marshal.StructureToPtr(pErrMsgTmpPointer, pErrMsgPointer, true);

                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] nameBytes = encoding.GetBytes(name);
                byte[] keyBytes = encoding.GetBytes(key);

                byte[] nameBytesZ = new byte[nameBytes.Length + 1];
                System.Buffer.BlockCopy(nameBytes, 0, nameBytesZ, 0, nameBytes.Length);
                nameBytesZ[nameBytes.Length] = 0;
                byte[] keyBytesZ = new byte[keyBytes.Length + 1];
                System.Buffer.BlockCopy(keyBytes, 0, keyBytesZ, 0, keyBytes.Length);
                keyBytesZ[keyBytes.Length] = 0;

                int retnValue = VerifySignature(CertStoreName, InputFileName, OutputFileName, pErrMsgPointer, pValidationResultPointer, out signerCert, nameBytesZ, keyBytesZ);
                // Same code mapping as the other wrappers, except that the validation result is
                // read back in the success branch.
                switch (retnValue)
                {
                    case -1:
                        {
                            ErrMsg = "Fail to marshal ErrMsg parametr";
                        } break;
                    case 0:
                        {
                            String sErrMsg = "unmarshall of error message failed";
                            IntPtr pErrMsgTmpIPointer = (IntPtr)Marshal.PtrToStructure(pErrMsgPointer, typeof(IntPtr));
                            if (pErrMsgTmpIPointer != IntPtr.Zero)
                            {
                                string temp = Marshal.PtrToStringBSTR(pErrMsgTmpIPointer);
                                sErrMsg = (String.IsNullOrEmpty(temp)) ? sErrMsg : temp;
                            }
                            ErrMsg = sErrMsg;
                        } break;
                    default:
                        {
                            ErrMsg = "";
                            ValidationResult = (int)(Marshal.PtrToStructure(pValidationResultPointer, typeof(int)));
                        } break;
                }
                return retnValue;
            }
            finally
            {
                // Frees the error BSTR, its slot and the validation-result slot. The signer
                // certificate array is managed and needs no release here.
                IntPtr pErrMsgTmpIPointer = (IntPtr)Marshal.PtrToStructure(pErrMsgPointer, typeof(IntPtr));//Allocated memory must be freed.
                Marshal.FreeBSTR(pErrMsgTmpIPointer);
                Marshal.FreeHGlobal(pErrMsgPointer);
                Marshal.FreeHGlobal(pValidationResultPointer);
            }
        }
        #endregion

        /// <summary>
        /// Returns true only when the file exists and the 17-character "----- BEGIN PKCS7" marker
        /// lies entirely within its first 30 characters. The header line that
        /// EncodeToCryptoARMFormat writes starts at character 0, so it qualifies. A missing or
        /// shorter file returns false.
        /// </summary>
        public static bool CheckIsCryptoARMFormat(string FilePath)
        {
            if (!File.Exists(FilePath))
                return false;

            using (StreamReader sr = File.OpenText(FilePath))
            {
                char[] Line = new char[30];
                // ReadBlock keeps reading until it has 30 characters or reaches the end. readed
                // therefore limits the string to what was actually read.
                int readed = sr.ReadBlock(Line, 0, 30);

                string LineRead = new string(Line, 0, readed);

                // if string contains '----- BEGIN PKCS7' its our file
                if (LineRead.Contains("----- BEGIN PKCS7"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads up to distance bytes ahead and returns true if fewer bytes were available, meaning
        /// the end is near, or if the bytes contain Environment.NewLine. For example, with distance
        /// 100, 100 bytes without a line break give false. The position is restored in finally, so
        /// the call leaves the stream where it found it.
        /// </summary>
        public static bool CheckForEndLineOrEnd(FileStream Input, int distance)
        {
            long initialPos = Input.Position;
            try
            {
                byte[] buffer = new byte[distance];
                int bRead = Input.Read(buffer, 0, distance);

                if (bRead < distance)
                    return true;

                // The bytes are read as ASCII. On a platform where the line break is "\r\n", lines
                // ending only in "\n" do not count as a break here.
                string New_Line_CharEnv = System.Text.Encoding.ASCII.GetString(buffer);

                if (New_Line_CharEnv.Contains(Environment.NewLine))
                    return true;
                else
                    return false;

            }
            finally
            {
                Input.Position = initialPos;
            }
        }

        /// <summary>
        /// Works like DecodeFromCryptoARMFormat, but before each line is read it requires a line
        /// break or the end of the file within 100 bytes of the underlying FileStream position. If
        /// that check fails it returns 0. The output file is created before any check, so a 0
        /// return can leave an empty or partial output file behind.
        /// </summary>
        public static int SafeDecodeFromCryptoARMFormat(string InputFileName, string OutputFileName)
        {
            if (!CheckIsCryptoARMFormat(InputFileName))
                return 0;

            using (FileStream fsInput = File.Open(InputFileName, FileMode.Open, FileAccess.Read))
            using (StreamReader Input = new StreamReader(fsInput))
            using (FileStream Output = File.Create(OutputFileName))
            {
                if (!CheckForEndLineOrEnd(fsInput, 100))
                    return 0;

                string sLine = Input.ReadLine();

                // The first line must carry the BEGIN marker. Otherwise the method returns 0 with
                // an empty output file.
                if (!sLine.Contains("----- BEGIN PKCS7"))
                    return 0;

                int TotalBytesWritten = 0;
                if (!CheckForEndLineOrEnd(fsInput, 100))
                    return 0;

                // Decodes each line on its own until a line contains "----- END PKCS7" or Peek
                // reports no data after the line just read. Such a last line is not decoded. At
                // least one line must follow the header, and every decoded line must be valid
                // base64, or FromBase64String throws FormatException.
                for (sLine = Input.ReadLine(); (!sLine.Contains("----- END PKCS7") && Input.Peek() >= 0); sLine = Input.ReadLine())
                {
                    byte[] OutArray = Convert.FromBase64String(sLine);
                    Output.Write(OutArray, 0, OutArray.Length);
                    TotalBytesWritten += OutArray.Length;

                    if (!CheckForEndLineOrEnd(fsInput, 100))
                        return 0;
                }

                // The total counts decoded binary bytes, not base64 characters.
                return TotalBytesWritten;
            }
        }

        /// <summary>
        /// Validates the header, then writes the base64-decoded bytes of each following line to the
        /// output until the END marker. Returns the number of decoded bytes, or 0 if the file is
        /// not in the armor format. Decoding line by line works because EncodeToCryptoARMFormat
        /// makes every line a complete base64 unit with its own padding.
        /// </summary>
        public static int DecodeFromCryptoARMFormat(string InputFileName, string OutputFileName)
        {
            if (!CheckIsCryptoARMFormat(InputFileName))
                return 0;

            using (StreamReader Input = File.OpenText(InputFileName))
            using (FileStream Output = File.Create(OutputFileName))
            {
                string sLine = Input.ReadLine();

                if (!sLine.Contains("----- BEGIN PKCS7"))
                    return 0;

                int TotalBytesWritten = 0;
                // The END line is never decoded, and the loop also stops when no data follows the
                // line just read, leaving that line undecoded.
                for (sLine = Input.ReadLine(); (!sLine.Contains("----- END PKCS7") && Input.Peek() >= 0); sLine = Input.ReadLine())
                {
                    byte[] OutArray = Convert.FromBase64String(sLine);
                    Output.Write(OutArray, 0, OutArray.Length);
                    TotalBytesWritten += OutArray.Length;
                }

                return TotalBytesWritten;
            }
        }

        /// <summary>
        /// Chooses which pair of SIGNED or ENCRYPTED marker lines wraps the base64 body.
        /// </summary>
        public enum CryptoArmEncodeMode
        {
            Signed,
            Encrypted
        }

        /// <summary>
        /// Returns 0 without creating an output file if the input is missing. Otherwise it writes a
        /// header line, then one base64 line for each block of up to 48 input bytes, then a footer
        /// line. The return value counts base64 characters only, leaving out the marker lines and
        /// line breaks. For example, 100 input bytes give 64 + 64 + 8 = 136. An empty input writes
        /// only the two marker lines and returns 0.
        /// </summary>
        public static int EncodeToCryptoARMFormat(string InputFileName, string OutputFileName, CryptoArmEncodeMode Mode)
        {
            if (!File.Exists(InputFileName))
                return 0;

            string StartLine = "";
            string EndLine = "";

            // A Mode outside the two listed values leaves both marker lines empty. The output then
            // has only base64 lines and fails CheckIsCryptoARMFormat.
            switch (Mode)
            {
                case CryptoArmEncodeMode.Signed:
                    StartLine = "----- BEGIN PKCS7 SIGNED -----" + Environment.NewLine;
                    EndLine = "----- END PKCS7 SIGNED -----" + Environment.NewLine;
                    break;
                case CryptoArmEncodeMode.Encrypted:
                    StartLine = "----- BEGIN PKCS7 ENCRYPTED -----" + Environment.NewLine;
                    EndLine = "----- END PKCS7 ENCRYPTED -----" + Environment.NewLine;
                    break;
            }


            using (FileStream fsInput = File.OpenRead(InputFileName))
            using (FileStream fsOutput = File.Create(OutputFileName))
            {
                byte[] carmhdr = Encoding.ASCII.GetBytes(StartLine);
                fsOutput.Write(carmhdr, 0, carmhdr.Length);

                int TotalBytesWritten = 0;

                // 48 bytes encode to exactly 64 base64 characters with no padding, so every full
                // block becomes one 64-character line.
                int bytesToRead = 48;
                byte[] dataToRead = new byte[bytesToRead];
                int bytesRead = 0;

                // The longest line needs 64 characters, which fits in 100. A short final block
                // gets '=' padding; for example, 10 bytes become 16 characters.
                char[] outarray = new char[100]; // output always greater or equal

                byte[] lineMarker = Encoding.ASCII.GetBytes(Environment.NewLine);


                // Each block is encoded and followed by Environment.NewLine. The decoders split on
                // those breaks and decode each line separately.
                while ((bytesRead = fsInput.Read(dataToRead, 0, bytesToRead)) > 0)
                {
                    int charsWritten = Convert.ToBase64CharArray(dataToRead, 0, bytesRead, outarray, 0);
                    byte[] outarray2 = Encoding.ASCII.GetBytes(outarray, 0, charsWritten);
                    fsOutput.Write(outarray2, 0, outarray2.Length);
                    fsOutput.Write(lineMarker, 0, lineMarker.Length);
                    TotalBytesWritten += charsWritten;
                }

                byte[] endLineByte = Encoding.ASCII.GetBytes(EndLine);
                fsOutput.Write(endLineByte, 0, endLineByte.Length);


                return TotalBytesWritten;
            }
        }
    }
}
