namespace TalneTro
{
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>
	/// Предоставление статических методов Win32 и его констант
	/// </summary>
	public class Win32Api
	{
		/// <summary>
		/// Enumeration of cert store low flags (dwFlags in CertOpenStore() API function).
		/// </summary>
		public enum CertStoreLow : uint
		{
			/// <summary>
			/// Low-word flags that can be ORed with one CertStoreHigh location, e.g.
			/// CERT_STORE_READONLY_FLAG | CERT_SYSTEM_STORE_CURRENT_USER = 0x00018000.
			/// </summary>
			CERT_STORE_NO_CRYPT_RELEASE_FLAG        = 0x00000001,
			CERT_STORE_SET_LOCALIZED_NAME_FLAG      = 0x00000002,
			CERT_STORE_DEFER_CLOSE_UNTIL_LAST_FREE_FLAG
			= 0x00000004,
			CERT_STORE_DELETE_FLAG                  = 0x00000010,
			CERT_STORE_UNSAFE_PHYSICAL_FLAG         = 0x00000020,
			CERT_STORE_SHARE_STORE_FLAG             = 0x00000040,
			CERT_STORE_SHARE_CONTEXT_FLAG           = 0x00000080,
			CERT_STORE_MANIFOLD_FLAG                = 0x00000100,
			CERT_STORE_ENUM_ARCHIVED_FLAG           = 0x00000200,
			CERT_STORE_UPDATE_KEYID_FLAG            = 0x00000400,
			CERT_STORE_BACKUP_RESTORE_FLAG          = 0x00000800,
			CERT_STORE_READONLY_FLAG                = 0x00008000,
			CERT_STORE_OPEN_EXISTING_FLAG           = 0x00004000,
			CERT_STORE_CREATE_NEW_FLAG              = 0x00002000,
			CERT_STORE_MAXIMUM_ALLOWED_FLAG         = 0x00001000,
		}


		/// <summary>
		/// Enumeration of cert store high flags (dwFlags in CertOpenStore() API function).
		/// </summary>
		public enum CertStoreHigh : uint
		{
			/// <summary>
			/// Locations occupy bits 16 and up; every value fits in int, so the cast for
			/// CertOpenStore keeps it intact.
			/// </summary>
			CERT_SYSTEM_STORE_CURRENT_USER          = 0x00010000,
			CERT_SYSTEM_STORE_LOCAL_MACHINE         = 0x00020000,
			CERT_SYSTEM_STORE_CURRENT_SERVICE       = 0x00040000,
			CERT_SYSTEM_STORE_SERVICES              = 0x00050000,
			CERT_SYSTEM_STORE_USERS                 = 0x00060000,
			CERT_SYSTEM_STORE_CURRENT_USER_GROUP_POLICY
			= 0x00070000,
			CERT_SYSTEM_STORE_LOCAL_MACHINE_GROUP_POLICY
			= 0x00080000,
			CERT_SYSTEM_STORE_LOCAL_MACHINE_ENTERPRISE
			= 0x00090000,
		}


		/// <summary>
		/// Enumeration of security providers (lpszStoreProvider in CertOpenStore() API function).
		/// </summary>
		public enum CertStoreProvider : uint
		{
			CERT_STORE_PROV_MSG                     = 1,
			CERT_STORE_PROV_MEMORY                  = 2,
			CERT_STORE_PROV_FILE                    = 3,
			CERT_STORE_PROV_REG                     = 4,
			CERT_STORE_PROV_PKCS7                   = 5,
			CERT_STORE_PROV_SERIALIZED              = 6,
			CERT_STORE_PROV_FILENAME_A              = 7,
			CERT_STORE_PROV_FILENAME_W              = 8,
			CERT_STORE_PROV_FILENAME                = CERT_STORE_PROV_FILENAME_W,
			CERT_STORE_PROV_SYSTEM_A                = 9,
			/// <summary>
			/// Passed as an IntPtr in place of a string pointer; 10 is the UTF-16 system provider,
			/// which matches the Unicode CertOpenStore import.
			/// </summary>
			CERT_STORE_PROV_SYSTEM                  = 10,
			CERT_STORE_PROV_SYSTEM_REGISTRY         = 13,
		}


		/// <summary>
		/// Cert context data.
		/// </summary>
		public struct CERT_CONTEXT
		{
			/// <summary>
			/// Field order mirrors the native structure; C# structs default to sequential layout,
			/// so reordering breaks marshalling.
			/// </summary>
			public uint dwCertEncodingType;
			public IntPtr pbCertEncoded;
			public uint cbCertEncoded;
			public IntPtr pCertInfo;
			public IntPtr hCertStore;
		}

		/// <summary>
		/// Cert ID to find in cert store.
		/// </summary>
		public struct CERT_ID
		{
			/// <summary>
			/// 3 selects lookup by hash; the blob sits where the native union places it, so KeyId
			/// carries the hash.
			/// </summary>
			public int dwIdChoice; // or uint

			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_HASH_BLOB KeyId;
		}

		/// <summary>
		/// Text cert structure.
		/// </summary>
		public struct CERT_INFO
		{
			/// <summary>
			/// Every field must stay in native order; all blob types here share one
			/// count-plus-pointer layout.
			/// </summary>
			public uint dwVersion;

			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_OBJID_BLOB SerialNumber;
			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;

			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_OBJID_BLOB Issuer;

			[MarshalAs(UnmanagedType.Struct)]
			public FILETIME NotBefore;
			[MarshalAs(UnmanagedType.Struct)]
			public FILETIME NotAfter;

			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_OBJID_BLOB Subject;


			[MarshalAs(UnmanagedType.Struct)]
			public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;

			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_BIT_BLOB IssuerUniqueId;
			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_BIT_BLOB SubjectUniqueId;

			public uint cExtension;
			public IntPtr rgExtension;
		}


		/// <summary>
		/// Certificate public key info.
		/// </summary>
		public struct CERT_PUBLIC_KEY_INFO
		{
			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_ALGORITHM_IDENTIFIER Algorithm;

			[MarshalAs(UnmanagedType.Struct)]
			public CRYPT_BIT_BLOB PublicKey;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CMSG_ENVELOPED_ENCODE_INFO
		{
			/// <summary>
			/// cbSize must hold this structure's marshalled size; the API reads it to tell which
			/// trailing fields exist.
			/// </summary>
			public uint cbSize;
			public IntPtr hCryptProv;
			public Win32Api.CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
			public IntPtr pvEncryptionAuxInfo;
			public uint cRecipients;
			public IntPtr rgpRecipients;
			public IntPtr rgCmsRecipients;
			public uint cCertEncoded;
			public IntPtr rgCertEncoded;
			public uint cCrlEncoded;
			public IntPtr rgCrlEncoded;
			public uint cAttrCertEncoded;
			public IntPtr rgAttrCertEncoded;
			public uint cUnprotectedAttr;
			public IntPtr rgUnprotectedAttr;

		};
		/// <summary>
		/// A delegate handed to native code must stay referenced until streaming ends, or the
		/// collector may free it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate bool PFN_CMSG_STREAM_OUTPUT(IntPtr pvArg, IntPtr pbData, uint cbData, bool fFinal);

		/// <summary>
		/// Message streaming info.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CMSG_STREAM_INFO
		{
			// 1. Content length
			internal uint cbContent;

			// Not necessary; 0 if stream info is allocated
			[MarshalAs(UnmanagedType.FunctionPtr)]
			internal PFN_CMSG_STREAM_OUTPUT pfnStreamOutput;

			// Not necessary
			internal IntPtr pvArg;
		};


		/// <summary>
		/// Standard blob data.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPTOAPI_BLOB
		{
			/// <summary>
			/// int and uint counts are both 32 bits, so every blob struct here has the same layout.
			/// </summary>
			public int cbData;
			public IntPtr pbData;
		}

		/// <summary>
		/// Public key algorithm identifier.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_ALGORITHM_IDENTIFIER
		{
			/// <summary>
			/// Marshalled as an ANSI char pointer holding a dotted OID such as szOID_CP_GOST_28147.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			public string pszObjId;
			// Object ID of the algorithm.

			[MarshalAs(UnmanagedType.Struct)]
			public CRYPTOAPI_BLOB Parameters;
		}

		/// <summary>
		/// Cert bit blob structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_BIT_BLOB
		{
			public uint cbData;
			public IntPtr pbData;
			public uint cUnusedBits;
		}

		/// <summary>
		/// Cert hash blob structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_HASH_BLOB
		{
			public int cbData;
			public IntPtr pbData;
		}


		/// <summary>
		/// Cert selection blob structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_OBJID_BLOB
		{
			public uint cbData;
			public IntPtr pbData;
		}

		/// <summary>
		/// Выдача кода и описания системной ошибки, стандартное поведение по умолчанию
		/// </summary>
		/// <param name="error">Код ошибки из Win32</param>
		/// <returns>Выдает сообщение с кодом и системной ошибкой</returns>
		static public string GetWin32ErrorMessage(uint error)
		{
			StringBuilder message = new StringBuilder(1024);
			// Capacity 1024 must match nSize; FormatMessage returns 0 on failure, so a failed
			// lookup yields an empty string.
			uint lengthMessage =
				Win32Api.FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, error, 0, message, 1024u, IntPtr.Zero);
			return message.ToString(0, (int)lengthMessage);
		}

		public const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000u;

		public const string szOID_CP_GOST_28147			= "1.2.643.2.2.21";
		/// <summary>
		/// X509_ASN_ENCODING | PKCS_7_ASN_ENCODING = 0x00010001: certificate encoding in the low
		/// word, message encoding in the high word.
		/// </summary>
		public const int X509_ASN_ENCODING				= 0x00000001;
		public const int PKCS_7_ASN_ENCODING				= 0x00010000;

		public const uint	CMSG_ENVELOPED				= 3;





		#region Ядро (Kernel32)

		/// <summary>
		/// Типы доступа к объектам
		/// </summary>
		public enum Win32FileAccess : uint
		{
			/// <summary>
			/// uint backing is needed because 0x80000000 exceeds int's maximum.
			/// </summary>
			GENERIC_READ = 0x80000000,
			GENERIC_WRITE = 0x40000000,
			GENERIC_EXECUTE = 0x20000000,
			GENERIC_ALL = 0x10000000,
		}

		/// <summary>
		/// Типы атрибутов объектов
		/// </summary>
		[FlagsAttribute]
		public enum Win32FileAttributes : uint
		{
			FILE_ATTRIBUTE_READONLY = 0x00000001,
			FILE_ATTRIBUTE_HIDDEN = 0x00000002,
			FILE_ATTRIBUTE_SYSTEM = 0x00000004,
			FILE_ATTRIBUTE_DIRECTORY = 0x00000010,
			FILE_ATTRIBUTE_ARCHIVE = 0x00000020,
			FILE_ATTRIBUTE_DEVICE = 0x00000040,
			FILE_ATTRIBUTE_NORMAL = 0x00000080,
			FILE_ATTRIBUTE_TEMPORARY = 0x00000100,
			FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200,
			FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400,
			FILE_ATTRIBUTE_COMPRESSED = 0x00000800,
			FILE_ATTRIBUTE_OFFLINE = 0x00001000,
			FILE_ATTRIBUTE_NOTCONTENTINDEXED = 0x00002000,
			FILE_ATTRIBUTE_ENCRYPTED = 0x00004000,
		}

		[FlagsAttribute]
		public enum Win32FileMapAccess : uint
		{
			FILE_MAP_COPY = 0x0001,
			FILE_MAP_WRITE = 0x0002,
			FILE_MAP_READ = 0x0004,
			/// <summary>
			/// Already includes the COPY, WRITE and READ bits: 0x1F covers 0x1, 0x2 and 0x4.
			/// </summary>
			FILE_MAP_ALL_ACCESS = 0x000F001F,
		}

		public enum Win32FileMode : uint
		{
			/// <summary>
			/// Exactly one value applies; these are not flags and must not be ORed.
			/// </summary>
			CREATE_NEW = 1,
			CREATE_ALWAYS = 2,
			OPEN_EXISTING = 3,
			OPEN_ALWAYS = 4,
			TRUNCATE_EXISTING = 5,
		}

		public enum Win32FileShare : uint
		{
			FILE_SHARE_READ = 1,
			FILE_SHARE_WRITE = 2,
			/// <summary>
			/// Enables subsequent open operations on an object to request delete access
			/// </summary>
			FILE_SHARE_DELETE = 4,
		}

		[Flags]
		public enum MemoryProtection : uint
		{
			/// <summary>
			/// Pick one Page value and optionally OR Sec values, e.g. PageReadOnly | SecCommit =
			/// 0x08000002.
			/// </summary>
			PageNoAccess = 0x01,
			PageReadOnly = 0x02,
			PageReadWrite = 0x04,
			PageWriteCopy = 0x08,
			SecImage = 0x1000000,
			SecReserve = 0x4000000,
			SecCommit = 0x8000000,
			SecNoCache = 0x10000000,
		}

		/// <summary>
		/// Создание или открытие файла, устройства ввода-вывода, каталога, сокета,
		/// или именованного канала
		/// </summary>
		/// <param name="lpFileName">Указатель на строку, завершающуюся нулем, 
		/// с именем файла.</param>
		/// <param name="dwDesiredAccess">Требуемые права доступа к объекту</param>
		/// <param name="dwShareMode">Режим совместного доступа</param>
		/// <param name="lpSecurityAttributes">Указатель на структуру SECURITY_ATTRIBUTES</param>
		/// <param name="dwCreationDisposition">Операция над файлом, если файл есть, или нет</param>
		/// <param name="dwFlagsAndAttributes">Атрибуты файла</param>
		/// <param name="hTemplateFile">Дескриптор файла с правами доступа GENERIC_READ
		/// для копирования расширенных атрибутов</param>
		/// <returns>Возвращает дескриптор открытого объекта, либо -1 при ошибке</returns>
		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern IntPtr CreateFile(
			string lpFileName,	// Указатель на строку, завершающуюся нулем, с именем файла.
			Win32FileAccess dwDesiredAccess,			// Требуемые права доступа к объекту
			Win32FileShare dwShareMode,		// Режим совместного доступа
			IntPtr lpSecurityAttributes,	// Указатель на структуру SECURITY_ATTRIBUTES
			Win32FileMode dwCreationDisposition,			// Операция над файлом, если файл есть, или нет
			Win32FileAttributes dwFlagsAndAttributes,			// Атрибуты файла
			IntPtr hTemplateFile	// Дескриптор файла с правами доступа GENERIC_READ 
			// для копирования расширенных атрибутов
		);

		/// <summary>
		/// Returns zero on failure, unlike CreateFile's -1; sizes 0 and 0 map the whole file,
		/// otherwise size = high &lt;&lt; 32 | low.
		/// </summary>
		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern IntPtr CreateFileMapping(
			IntPtr hFile,
			IntPtr lpAttributes,
			MemoryProtection flProtect,
			uint dwMaximumSizeHigh,
			uint dwMaximumSizeLow,
			string lpName
);

		/// <summary>
		/// Returns zero on failure; 0 bytes maps to the end of the mapping, and the offset must be
		/// a multiple of the allocation granularity.
		/// </summary>
		[DllImport("Kernel32.dll")]
		public static extern IntPtr MapViewOfFile(
			IntPtr hFileMappingObject,
			Win32FileMapAccess dwDesiredAccess,
			uint dwFileOffsetHigh,
			uint dwFileOffsetLow,
			uint dwNumberOfBytesToMap
);
		/// <summary>
		/// Метод обращения к внутренним методам Win32 API за выдачей текстового сообщения об ошибке
		/// </summary>
		/// <param name="dwFlags">Только FORMAT_MESSAGE_FROM_SYSTEM,  так исторически сложилось</param>
		/// <param name="lpSource">Только <see cref="IntPtr.Zero"/>, так исторически сложилось</param>
		/// <param name="dwMessageId">Номер ошибки из Win32 API</param>
		/// <param name="dwLanguageId">Идентификатор языка, 0 - язык по умолчанию</param>
		/// <param name="lpBuffer">Текс ошибки</param>
		/// <param name="nSize">Длина выходного сообщения, возможно, обрезанного из-за неверного размера  <paramref name="lpBuffer"/></param>
		/// <param name="Arguments">Только <see cref="IntPtr.Zero"/>, так исторически сложилось</param>
		/// <returns>Возвращает длину сообщения</returns>
		[DllImport("Kernel32.dll")]
		public static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId,
											uint dwLanguageId, StringBuilder lpBuffer, uint nSize, IntPtr Arguments);
		/// <summary>
		/// The low half comes back as int, so values from 2^31 are negative; size = ((long)highSize
		/// &lt;&lt; 32) | (uint)result, e.g. high 1 and low 0 give 4294967296.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern int GetFileSize(IntPtr hFile, out int highSize);


		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hFile);
		[DllImport("Kernel32.dll")]
		public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);
		[DllImport("Kernel32.dll")]
		public static extern uint GetLastError();
		#endregion Ядро (Kernel32)

		#region Репозитарий сертификатов (Crypt32.dll)

		/// <summary>
		/// pvPara goes out as UTF-16; zero means failure, and each opened store must be closed once
		/// with CertCloseStore.
		/// </summary>
		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CertOpenStore(IntPtr lpszStoreProvider,
			int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags,
			string pvPara);

		/// <summary>
		/// Zero means no match; passing a previous result as pPrevCertContext continues the search
		/// and frees that context.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern IntPtr CertFindCertificateInStore(
			IntPtr hCertStore,
			int dwCertEncodingType,
			int dwFindFlags,
			int dwFindType,
			IntPtr pvFindPara,
			IntPtr pPrevCertContext
);
		/// <summary>
		/// With flags 0, the store is released only after the last certificate context taken from
		/// it is freed.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags);
		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertFreeCertificateContext(IntPtr pCertContext);



		#endregion


	}
}
