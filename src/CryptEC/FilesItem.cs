/*
 * Describes one file to be processed. The constructor splits the full path into folder and name,
 * formats the length through CryptECHelper.FormatBytes and keeps the last write time; destination,
 * error text and certificate stay null until set.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace CryptEC
{
    /// <summary>
    /// Класс информации об обрабатываемом файле
    /// </summary>
    public class FilesItem
    {
        public FilesItem(System.IO.FileInfo file)
        {
            filename = Path.GetFileName(file.FullName);
            path = Path.GetDirectoryName(file.FullName);
            filesize = CryptECHelper.FormatBytes(file.Length);
            filedate = file.LastWriteTime;
			// state starts at -1, and nothing in this class changes it.
			state = -1;
        }

        public string path { get; set; }
        public string filename { get; set; }
        public string filesize { get; set; }
        public DateTime filedate { get; set; }
        public string filedest { get; set; }
		public int state { get; set; }
		public string errmessage { get; set; }
		public X509Certificate2 Cert { get; set; }
		public string CertName 
		{
			get
			{
				// Returns null until a certificate is assigned, otherwise the certificate
				// subject's simple name.
				if (Cert == null)
					return null;
				return Cert.GetNameInfo(X509NameType.SimpleName, false);
			}
		}
    }

}
