/*
 * Wraps an X509Certificate2 for display together with a store name. The name properties read
 * simple names from the certificate, and the date properties format its validity bounds with
 * ToShortDateString.
 */
using System.Security.Cryptography.X509Certificates;

namespace CryptEC
{
	public class CertItem
	{
		private X509Certificate2 _cert;
		/// <summary>
		/// Defaults to MY unless the two-argument constructor or the setter supplies another name.
		/// </summary>
		private string _storagename = "MY";

		public CertItem(X509Certificate2 c)
		{
			_cert = c;
		}

		public CertItem(X509Certificate2 c, string storage)
		{
			_cert = c;
			_storagename = storage;
		}

		public string OwnerName
		{
			get
			{
				return cert.GetNameInfo(X509NameType.SimpleName, false);
			}
		}
		public string Issuer
		{
			get
			{
				// Passing true selects the issuer's name instead of the subject's.
				return _cert.GetNameInfo(X509NameType.SimpleName, true);
			}
		}
		public string DFrom
		{
			get
			{
				return _cert.NotBefore.ToShortDateString();
			}
		}
		public string DTo
		{
			get
			{
				return _cert.NotAfter.ToShortDateString();
			}
		}
		public X509Certificate2 cert { get { return _cert; } }
		public string Storagename { get { return _storagename; } set { _storagename = value; } }
	}
}
