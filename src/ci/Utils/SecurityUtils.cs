/*
 * Provides static helpers for Windows certificate work: listing cryptographic service providers
 * through a native call, reading fields from subject strings and certificate extensions, and
 * finding certificates in the current user's stores by key id, serial number or authority key id.
 * The e-mail selection paths narrow the store in stages (e-mail usage, subject, time, the GOST
 * signature and public-key algorithms, private key, chain check) and then let the user pick one in
 * the standard certificate dialog. CheckCertificate runs most of those same tests on one
 * certificate and reports which failed. Every lookup opens and closes its own X509Store. Most
 * lookups catch errors and return null, while ImportCertificate throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace ci.Utils
{
    
    /// <summary>
    /// Holds no state of its own besides the OID constants, so its methods can be called in any
    /// order and from separate callers without setup.
    /// </summary>
    public static class SecurityUtils
    {
        /// <summary>
        /// Serves both as the application-policy value for X509FindType.FindByApplicationPolicy and
        /// as the value searched for among a certificate's enhanced key usages in CheckCertificate.
        /// </summary>
        private const string cntEmailUsage = "1.3.6.1.5.5.7.3.4";                       // Сетификат электронной почты


        /// <summary>
        /// Список поставщиков услуг криптографии
        /// </summary>
        /// <param name="dwIndex"></param>
        /// <param name="pdwReserved"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pdwProvType"></param>
        /// <param name="pszProvName"></param>
        /// <param name="pcbProvName"></param>
        /// <returns></returns>
        [DllImport("Advapi32.dll", EntryPoint = "CryptEnumProviders")]
        internal static extern bool CryptEnumProviders(int dwIndex, IntPtr pdwReserved, int dwFlags, ref int pdwProvType, StringBuilder pszProvName, ref int pcbProvName);

        /// <summary>
        /// Список поставщиков услуг криптографии
        /// </summary>
        /// <returns></returns>
        public static List<string> EnumCryptoProviders()
        {
            // Returns the providers collected so far, or an empty list if the first native call
            // already fails; the capacity of 30 is only an initial size, not a limit.
            List<string> listProvaders = new List<string>(30);

            try
            {
                int cbName;
                // dwType is passed by ref, so the native call writes each provider's type into it;
                // the starting value is only what goes in on the first call.
                const int PROV_RSA_FULL = 1;
                int dwType = PROV_RSA_FULL;

                int dwIndex = 0;

                cbName = 0;

                // Two calls are made per index: this one, with a null buffer, asks only for the
                // name size in cbName, and the loop stops once it returns false for the current
                // index.
                while (CryptEnumProviders(dwIndex, IntPtr.Zero, 0, ref dwType, null, ref cbName))
                {
                    // The buffer is sized from the cbName value the size query just reported, so
                    // the second call has room for the name.
                    StringBuilder sb = new StringBuilder(cbName);
                    // The post-increment moves to the next index even when this call fails, so a
                    // provider whose name can't be read is skipped rather than retried forever.
                    if (CryptEnumProviders(dwIndex++, IntPtr.Zero, 0, ref dwType, sb, ref cbName))
                    {
                        listProvaders.Add(sb.ToString());
                    }
                }
            }
            catch { }

            // Any exception from the native calls is swallowed above, so the caller may get a
            // partial list.
            return listProvaders;
        }

        /// <summary>
        /// Вернуть значение параметра keyName из Subject
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public static string GetValueFromSubject(string subject, string keyName)
        {
            string value = "";
            // Every comma starts a new part, including commas inside a value, and Split always
            // yields at least one part, so the loop always runs.
            string[] subjArr = subject.Split(',');
            if (subjArr != null && subjArr.Length > 0)
            {
                for (int i = 0; i < subjArr.Length; i++)
                {
                    // This is a prefix test on the part after leading spaces, so a key such as "C"
                    // also matches a "CN=" part; the first matching part wins.
                    if (subjArr[i].TrimStart().StartsWith(keyName))
                    {
                        value = subjArr[i].TrimStart().Substring(keyName.Length + 1);
                        break;
                    }
                }
            }
            // An empty string means no part began with keyName.
            return value;
        }

        /// <summary>
        /// Вернуть SubjectKeyId сертификата
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string GetSubjectKeyId(X509Certificate2 cert)
        {
            string value = "";
            foreach (X509Extension ext in cert.Extensions)
            {
                // Matches only when the runtime type is exactly X509SubjectKeyIdentifierExtension,
                // and stops at the first one; the result is that extension's hexadecimal key
                // identifier text, or empty when there is none.
                if (ext.GetType() == typeof(X509SubjectKeyIdentifierExtension))
                {
                    value = ((X509SubjectKeyIdentifierExtension)ext).SubjectKeyIdentifier;
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Вернуть AuthorityKeyId сертификата ЦС
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string GetCenterKeyId(X509Certificate2 cert)
        {
            string s = "";
            foreach (X509Extension ext in cert.Extensions)
            {
                // The extension is found by its OID rather than by type, and only the first such
                // extension is read.
                if (ext.Oid.Value == "2.5.29.35")
                {
                    // Format(false) gives single-line text; what follows the first '=' up to the
                    // next ',' (where the issuer and serial number of the extension begin) with
                    // spaces removed is taken as the key id, so the result depends on the
                    // platform's formatting of this extension. If there is no '=', IndexOf gives
                    // -1 and the whole text is kept.
                    string sTemp = ext.Format(false);
                    s = sTemp.Substring(sTemp.IndexOf('=') + 1).Split(',')[0].Replace(" ", string.Empty);
                    break;
                }
            }
            return s;
        }

        /// <summary>
        /// Вернуть сертификат по его SubjectKeyIdentifier
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="onlyValid"></param>
        /// <returns></returns>
        public static X509Certificate2 GetMyCertBySubjectKeyId(string keyId, bool onlyValid)
        {
            X509Certificate2 cert = null;
            try
            {
                // Searches only the current user's personal store.
                X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    // OpenExistingOnly keeps the call from creating the store when it doesn't
                    // exist; that case lands in the catch blocks and yields null.
                    my.Open(OpenFlags.OpenExistingOnly);

                    X509Certificate2Collection PersonalCertificateCollection = my.Certificates;
                    // With onlyValid true the platform's validity check is added to the key-id
                    // match, so expired or untrusted certificates drop out.
                    X509Certificate2Collection hashcert = PersonalCertificateCollection.Find(
                        X509FindType.FindBySubjectKeyIdentifier, keyId, onlyValid);
                    if (hashcert != null && hashcert.Count > 0)
                    {
                        cert = hashcert[0];
                    }
                }
                finally
                {
                    my.Close();
                }
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            // Null when nothing matched or when any step threw, since the catch blocks end without
            // rethrowing.
            return cert;
        }

        /// <summary>
        /// Вернуть сертификат по его SubjectKeyIdentifier и серийному номеру
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="sn"></param>
        /// <param name="onlyValid"></param>
        /// <returns></returns>
        public static X509Certificate2 GetMyCertBySubIdAndSN(string keyId, string sn, bool onlyValid)
        {
            X509Certificate2 cert = null;

            try
            {
                X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    my.Open(OpenFlags.OpenExistingOnly);

                    X509Certificate2Collection PersonalCertificateCollection = my.Certificates;
                    // The lookup is by serial number alone.
                    X509Certificate2Collection foundCert = PersonalCertificateCollection.Find(X509FindType.FindBySerialNumber, sn, onlyValid);
                    // If nothing matched, the indexer throws; the catch turns that into a null
                    // result.
                    cert = foundCert[0];
                }
                finally
                {
                    my.Close();
                }
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            return cert;
            
        }

        /// <summary>
        /// Сертификат из локальных сертификатов по идентификатору ключа ЦС и серийнику
        /// </summary>
        /// <param name="cId"></param>
        /// <param name="sn"></param>
        /// <param name="onlyValid"></param>
        /// <returns></returns>
        public static X509Certificate2 GetMyCertByCIdAndSN(string cId, string sn, bool onlyValid)
        {
            X509Certificate2 cert = null;

            try
            {
                X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                my.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection PersonalCertificateCollection = my.Certificates;
                // Candidates are first narrowed by serial number, then by the issuer's key id, so
                // both must match.
                X509Certificate2Collection foundCert = PersonalCertificateCollection.Find(X509FindType.FindBySerialNumber, sn, onlyValid);
                X509Certificate2Collection foundCert2 = new X509Certificate2Collection();
                // Spaces are removed because GetCenterKeyId also strips them, so "AB CD" and
                // "ABCD" compare equal.
                cId = cId.Replace(" ", string.Empty);
                foreach (X509Certificate2 certf in foundCert)
                {
                    // Each candidate's authority key id is recomputed from its extension text, so
                    // the match depends on the same formatting that GetCenterKeyId relies on.
                    if (GetCenterKeyId(certf) == cId) foundCert2.Add(certf);
                }
                if (foundCert2 != null && foundCert2.Count > 0)
                {
                    cert = foundCert2[0];
                }
                my.Close();
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            return cert;
        }

        /// <summary>
        /// Выбор личного сертификата с ЭП, действующего, со сроком действия для подписи письма
        /// </summary>
        /// <param name="EMail"></param>
        /// <param name="onlyValid"></param>
        /// <returns></returns>
        public static X509Certificate2 SelectMyEmailCertificateUI(string EMail, bool onlyValid, bool onlyHasPrivateKey)
        {
            // Same selection with logging of each filtering step turned on.
            return SelectMyEmailCertificateUI(EMail, onlyValid, onlyHasPrivateKey, true);
        }

        /// <summary>
        /// Get name 
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string GetName(X509Certificate2 cert)
        {
            return cert.SubjectName.Name;
        }

        public static X509Certificate2 SelectMyEmailCertificateUI(string EMail, bool onlyValid, bool onlyHasPrivateKey, bool isLog)
        {
            X509Certificate2 cert = null;
            try
            {
                X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    my.Open(OpenFlags.OpenExistingOnly);

                    X509Certificate2Collection PersonalCertificateCollection = my.Certificates;

                    // Stage one keeps certificates whose application policy includes e-mail
                    // protection; validOnly is false here and at every stage before the onlyValid
                    // block, so validity is tested only there.
                    X509Certificate2Collection foundCert1 = PersonalCertificateCollection.Find(X509FindType.FindByApplicationPolicy,
                        cntEmailUsage, false);
                    // Each logging call compares a stage's input with its output, so only the
                    // certificates that stage dropped are named.
                    if (isLog)
                        CreateLogInfo(PersonalCertificateCollection, foundCert1, 
                            "Следующие сертификаты не являются сертификатами электронной почты: {0}.");

                    // EMail is matched against the subject name, so a certificate without the
                    // address in its subject is dropped even if the address appears elsewhere in
                    // it.
                    X509Certificate2Collection foundCert2 = foundCert1.Find(X509FindType.FindBySubjectName, EMail, false);
                    if (isLog)
                        CreateLogInfo(foundCert1, foundCert2,
                            "Следующие сертификаты не соответствуют адресу электронной почты (" + EMail + "): {0}.");
                    // Keeps certificates whose validity period covers the current local time.
                    X509Certificate2Collection foundCert3 = foundCert2.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                    if (isLog)
                        CreateLogInfo(foundCert2, foundCert3,
                            "Следующие сертификаты не являются действующими на текущий момент: {0}.");
                    // Stage four keeps only the GOST R 34.11/34.10-2001 signature algorithm, and
                    // stage five then keeps only the matching GOST public-key algorithm.
                    X509Certificate2Collection foundCert4 = FilterCryptoPro(foundCert3);
                    if (isLog)
                        CreateLogInfo(foundCert3, foundCert4,
                            "Алгоритм подписи следующих сертификатов отличен от ГОСТ Р 34.11/34.10-2001: {0}.");
                    X509Certificate2Collection foundCert5 = FilterCryptoProPublicKey(foundCert4);
                    if (isLog)
                        CreateLogInfo(foundCert4, foundCert5,
                            "Алгоритм открытого ключа следующих сертификатов отличен от ГОСТ Р 34.10-2001: {0}.");

                    X509Certificate2Collection foundCertRes = foundCert5;
                    // Without onlyHasPrivateKey, certificates that can't sign are still offered in
                    // the dialog.
                    if (onlyHasPrivateKey)
                    {
                        foundCertRes = FilterHasPrivateKey(foundCert5);
                        if (isLog)
                            CreateLogInfo(foundCert5, foundCertRes,
                                "Следующие сертификаты не имеют закрытого ключа: {0}.");
                    }
                    if (onlyValid)
                    {
                        // Here validOnly is true, so besides the time window the platform's own
                        // validity check removes certificates it does not trust.
                        X509Certificate2Collection foundCert6 = foundCertRes.Find(X509FindType.FindByTimeValid, DateTime.Now, onlyValid);
                        if (isLog)
                            CreateLogInfo(foundCertRes, foundCert6,
                                "Следующие сертификаты не являются допустимыми: {0}.");
                        foundCertRes = foundCert6;
                    }

                    // A second pass checks each remaining certificate's chain with offline
                    // revocation only and keeps those whose chain problems are limited to unknown
                    // or offline revocation status.
                    if (onlyValid)
                    {
                        bool validRes = false;
                        string res = string.Empty;
                        // The survivors are copied first because foundCertRes is cleared and
                        // refilled with the certificates that pass, and a collection can't be
                        // changed while it is being enumerated.
                        X509Certificate2Collection foundCertVerif = new X509Certificate2Collection();
                        foreach (X509Certificate2 item in foundCertRes)
                            foundCertVerif.Add(item);
                        foundCertRes.Clear();
                        foreach (X509Certificate2 item in foundCertVerif)
                        {
                            // false means the chain is built in the current user's context;
                            // revocation is checked only against locally cached data.
                            X509Chain chain = new X509Chain(false);
                            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                            validRes = false;

                            // A successful build keeps the certificate at once; a failed build is
                            // examined status by status.
                            if (!chain.Build(item))
                            {
                                res = "Невозможно проверить цепочку сертификата : ";
                                foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                                {
                                    // validRes becomes true as soon as any status other than these
                                    // two revocation ones appears, and then the certificate is
                                    // left out.
                                    if ((chainStatus.Status != X509ChainStatusFlags.RevocationStatusUnknown) &&
                                        (chainStatus.Status != X509ChainStatusFlags.OfflineRevocation))
                                    {
                                        validRes = true;
                                        res += chainStatus.StatusInformation;
                                    }
                                }
                                // Example: statuses {RevocationStatusUnknown, OfflineRevocation}
                                // leave validRes false and keep the certificate; adding
                                // UntrustedRoot sets it true and drops it.
                                if (!validRes)
                                    foundCertRes.Add(item);
                            }
                            else
                                foundCertRes.Add(item);

                            chain.Reset();
                            chain = null;
                        }
                    }

                    //Выбор сертификата в списке отфильтрованных
                    X509Certificate2Collection foundCert = X509Certificate2UI.SelectFromCollection(foundCertRes,
                            "Список личных сертификатов",
                            "Выберите сертификат из списка личных действующих сертификатов.",
                            X509SelectionFlag.SingleSelection);

                    // Cancelling the dialog gives an empty collection, so cert stays null.
                    if (foundCert != null && foundCert.Count > 0)
                    {
                        cert = foundCert[0];
                    }
                }
                finally
                {
                    my.Close();
                }
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            return cert;
        }

        /// <summary>
        /// Диалог выбора сертификата
        /// </summary>
        /// <returns></returns>
        public static X509Certificate2 SelectCertificateUI()
        {
            // Defaults: only valid certificates with a private key from the personal store, and no
            // owner window.
            return SelectCertificateUI(true, true, StoreName.My, IntPtr.Zero);
        }

        /// <summary>
        /// Диалог выбора сертификата
        /// </summary>
        /// <param name="onlyValid">Только действующие сертификаты</param>
        /// <param name="onlyHasPrivateKey">Есть закрытый ключ</param>
        /// <returns></returns>
        public static X509Certificate2 SelectCertificateUI(bool onlyValid, bool onlyHasPrivateKey, IntPtr parent)
        {
            // Fixes the store to the personal one and passes the other choices and the owner
            // window through.
            return SelectCertificateUI(onlyValid, onlyHasPrivateKey, StoreName.My, parent);
        }

        /// <summary>
        /// Диалог выбора сертификата
        /// </summary>
        /// <param name="onlyValid">Только действующие сертификаты</param>
        /// <param name="onlyHasPrivateKey">Есть закрытый ключ</param>
        /// <returns></returns>
        public static X509Certificate2 SelectCertificateUI(bool onlyValid, bool onlyHasPrivateKey, 
            StoreName sName, IntPtr parent)
        {
            X509Certificate2 cert = null;
            try
            {
                // Without a StoreLocation the constructor uses the current user's stores.
                X509Store my = new X509Store(sName);
                my.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection PersonalCertificateCollection = my.Certificates;
                // FindByTimeValid always filters on the current time; onlyValid only adds the
                // platform's validity check on top.
                X509Certificate2Collection foundCert1 = PersonalCertificateCollection.Find(X509FindType.FindByTimeValid, DateTime.Now, onlyValid);
                X509Certificate2Collection foundCert2 = foundCert1;

                // When onlyHasPrivateKey is false, foundCert2 is the same collection as
                // foundCert1.
                if (onlyHasPrivateKey)
                {
                    foundCert2 = FilterHasPrivateKey(foundCert1);
                }

                //Выбор сертификата в списке отфильтрованных
                X509Certificate2Collection foundCert = X509Certificate2UI.SelectFromCollection(foundCert2,
                    "Список личных сертификатов", "Выберите сертификат из списка личных действующих сертификатов.", 
                    X509SelectionFlag.SingleSelection, parent);
                // The dialog allows a single choice, so only the first entry is ever used; cancel
                // leaves null.
                if (foundCert != null && foundCert.Count > 0)
                {
                    cert = foundCert[0];
                }

                my.Close();
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            return cert;
        }

        /// <summary>
        /// The store name selects among the current user's stores; the returned collection is
        /// independent of the closed store.
        /// </summary>
        public static X509Certificate2Collection GetCertificates (StoreName sName)
        {
            X509Certificate2Collection certList = null;
            try
            {
                X509Store store = new X509Store(sName);
                store.Open(OpenFlags.OpenExistingOnly);
                // A copy is kept, because Mono clears the store's own collection on Close. Returns
                // null when opening fails.
                certList = new X509Certificate2Collection(store.Certificates);
                store.Close();
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            return certList;
        }



        /// <summary>
        /// Алгоритм подписи
        /// </summary>
        static string SignAlgCryptoPro = "1.2.643.2.2.3";     // ГОСТ Р 34.11/34.10-2001

        /// <summary>
        /// Алгоритм открытого ключа
        /// </summary>
        static string AlgPublicKeyCryptoPro = "1.2.643.2.2.19"; // ГОСТ Р 34.10-2001

        /// <summary>
        /// Фильтр сертификатов с алгоритмом подписи по ГОСТ Р 34.11/34.10-2001
        /// </summary>
        /// <param name="certCollect"></param>
        /// <returns></returns>
        private static X509Certificate2Collection FilterCryptoPro(X509Certificate2Collection certCollect)
        {
            // Each filter builds a new collection in input order and leaves its argument
            // unchanged; an empty input gives an empty result.
            X509Certificate2Collection foundCert = new X509Certificate2Collection();
            foreach (X509Certificate2 cert in certCollect)
            {
                if (cert.SignatureAlgorithm.Value == SignAlgCryptoPro)
                {
                    foundCert.Add(cert);
                }
            }
            return foundCert;
        }
        /// <summary>
        /// Фильтр сертификатов с алгоритмом публичного ключа по ГОСТ Р 34.10-2001
        /// </summary>
        /// <param name="certCollect"></param>
        /// <returns></returns>
        private static X509Certificate2Collection FilterCryptoProPublicKey(X509Certificate2Collection certCollect)
        {
            // Compares the public key's algorithm OID, not the signature algorithm, so a
            // certificate can pass FilterCryptoPro and still fail here.
            X509Certificate2Collection foundCert = new X509Certificate2Collection();
            foreach (X509Certificate2 cert in certCollect)
            {
                if (cert.PublicKey.Oid.Value == AlgPublicKeyCryptoPro)
                {
                    foundCert.Add(cert);
                }
            }
            return foundCert;
        }

        /// <summary>
        /// Фильтр сертификатов с закрытыми ключом
        /// </summary>
        /// <param name="certCollect"></param>
        /// <returns></returns>
        private static X509Certificate2Collection FilterHasPrivateKey(X509Certificate2Collection certCollect)
        {
            // HasPrivateKey only tells that a key is associated with the certificate; it does not
            // try to use the key.
            X509Certificate2Collection foundCert = new X509Certificate2Collection();
            foreach (X509Certificate2 cert in certCollect)
            {
                if (cert.HasPrivateKey)
                {
                    foundCert.Add(cert);
                }
            }
            return foundCert;
        }

        /// <summary>
        /// Выбор первого личного сертификата с ЭП, действующего
        /// </summary>
        /// <param name="EMail"></param>
        /// <param name="onlyValid"></param>
        /// <returns></returns>
        public static X509Certificate2 GetMyFirstEMailSetificate(string EMail, bool onlyValid, bool onlyHasPrivateKey)
        {
            X509Certificate2 cert = null;
            try
            {
                X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                my.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection PersonalCertificateCollection = my.Certificates;
                // Unlike the UI selection, onlyValid is passed to every Find here, and there is no
                // public-key or chain filter and no logging.
                X509Certificate2Collection foundCert1 = PersonalCertificateCollection.Find(X509FindType.FindByApplicationPolicy, 
                    cntEmailUsage, onlyValid);

                // The e-mail address is matched against the subject name, as in
                // SelectMyEmailCertificateUI.
                X509Certificate2Collection foundCert2 = foundCert1.Find(X509FindType.FindBySubjectName, EMail, onlyValid);
                X509Certificate2Collection foundCert3 = foundCert2.Find(X509FindType.FindByTimeValid, DateTime.Now, onlyValid);
                // Only the signature algorithm is checked, not the public-key algorithm.
                X509Certificate2Collection foundCert4 = FilterCryptoPro(foundCert3);

                X509Certificate2Collection foundCertRes = foundCert4;

                if (onlyHasPrivateKey)
                {
                    foundCertRes = FilterHasPrivateKey(foundCert4);
                }

                // The first certificate in store order among those left is returned, without
                // asking the user.
                if (foundCertRes != null && foundCertRes.Count > 0)
                {
                    cert = foundCertRes[0];
                }

                my.Close();
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            return cert;
        }

        /// <summary>
        /// Серитификат пользователя из указанного хранилища по Id ключа и серийному номеру
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="sn"></param>
        /// <returns></returns>
        public static X509Certificate2 GetCertBySIdAndSN(StoreName storeName, string keyId, string sn, bool onlyValid)
        {
            X509Certificate2 cert = null;

            try
            {
                // Hyphens are removed from both values so forms such as "AB-CD" match the plain
                // hexadecimal form.
                keyId = keyId.Replace("-", "");
                sn = sn.Replace("-", "");

                X509Store my = new X509Store(storeName, StoreLocation.CurrentUser);
                my.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection PersonalCertificateCollection = my.Certificates;
                // The search is by subject key id, then narrowed to the given serial number, so
                // both must match within the one store.
                X509Certificate2Collection foundCert1 = PersonalCertificateCollection.Find(
                    X509FindType.FindBySubjectKeyIdentifier, keyId, onlyValid);

                // Find on an empty collection returns an empty collection, so a failed key-id
                // search falls through to a null result.
                X509Certificate2Collection foundCert = foundCert1.Find(X509FindType.FindBySerialNumber, sn, onlyValid);

                if (foundCert != null && foundCert.Count > 0)
                {
                    cert = foundCert[0];
                }
                my.Close();
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            return cert;
        }

        /// <summary>
        /// Серитификат пользователя из всех хранилищ по Id ключа и серийному номеру
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="sn"></param>
        /// <returns></returns>
        public static X509Certificate2 GetCertBySIdAndSN(string keyId, string sn, bool onlyValid)
        {
            X509Certificate2 cert = null;

            try
            {   // my
                // Stores are tried in order My, AddressBook, TrustedPeople, and the first hit
                // wins; each overload call catches its own errors, so a failing store just counts
                // as no match.
                cert = GetCertBySIdAndSN(StoreName.My, keyId, sn, onlyValid);
                if (cert == null)
                    // AddressBook
                    cert = GetCertBySIdAndSN(StoreName.AddressBook, keyId, sn, onlyValid);
                if (cert == null)
                    // TrustedPeople
                    cert = GetCertBySIdAndSN(StoreName.TrustedPeople, keyId, sn, onlyValid);
            }
            catch (CryptographicException e)
            {
                new CryptographicException("Ошибка безопасности: " + e.Message);
            }
            catch (Exception ex)
            {
                new Exception(ex.Message);
            }
            return cert;
        }

        private static void CreateLogInfo(X509Certificate2Collection certColl1,
            X509Certificate2Collection certColl2, string textLog)
        {
            string nameCert = "";
            // Nothing is produced when the stage had no input.
            if (certColl1 == null || certColl1.Count == 0)
                return;
            // When the stage kept nothing, every input certificate is listed; otherwise only those
            // missing from certColl2 are.
            if (certColl2 != null && certColl2.Count > 0)
            {
                foreach (X509Certificate2 cert in certColl1)
                {
                    if (!certColl2.Contains(cert))
                        nameCert += string.Format("{0}, ", cert.GetNameInfo(X509NameType.SimpleName, false));
                }
            }
            else
                foreach (X509Certificate2 cert in certColl1)
                    nameCert += string.Format("{0}, ", cert.GetNameInfo(X509NameType.SimpleName, false));
            // Trims the trailing ", " left by the loop. Example: two dropped certificates "A" and
            // "B" give "A, B, ", which becomes "A, B".
            nameCert = nameCert.TrimEnd(new char[] { ' ', ',' });
        }

        public static bool CheckCertificateChain(X509Certificate2 cert, X509RevocationFlag revocFlag, X509RevocationMode revocMode, 
            X509VerificationFlags verifFlag, out X509ChainStatus[] chainStatus )
        {
            bool isValid = false;
            // The default constructor builds in the current user's context; the caller's flags
            // decide how revocation and verification are done.
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = revocFlag;
            chain.ChainPolicy.RevocationMode = revocMode;
            chain.ChainPolicy.VerificationFlags = verifFlag;
            // The statuses are handed back even when Build succeeds, so the caller can inspect
            // warnings such as unknown revocation status.
            isValid = chain.Build(cert);
            chainStatus = chain.ChainStatus;
            return isValid;
        }

        public static bool ImportCertificate(X509Certificate2 cert, StoreName storeName)
        {
            // Any failure is rethrown wrapped, so the method either returns true or throws.
            bool valid = false;
            X509Store store = null;

            try
            {
                store = new X509Store(storeName, StoreLocation.CurrentUser);
                // ReadWrite is needed to add; the store is the given name under the current user.
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                valid = true;
            }
            catch (Exception ex)
            {
                // The caught exception is kept as the inner exception, so the original cause
                // reaches the caller.
                throw new Exception("Произошла ошибка при импорте сертификата.", ex);
            }
            finally
            {
                store.Close();
            }            
            return valid;
        }

        public static bool CheckCertificate(X509Certificate2 cert, string email, bool isHasPrivateKey, bool isLog, out string ErrorText)
        {
            bool valid = true;
            bool haveEMailUsage = false;
            string errorText = string.Format("Сертификат {0} не прошел следующие проверки: ", cert.GetNameInfo(X509NameType.SimpleName, false));

            // The flag starts true and is cleared only when the enhanced key usage list contains
            // e-mail protection, so true means the usage is absent, including when the certificate
            // has no such extension.
            haveEMailUsage = true;
            foreach (X509Extension extension in cert.Extensions)
            {
                // The extension is found by OID and then cast, so the extension object has to be
                // an X509EnhancedKeyUsageExtension.
                if (extension.Oid.Value == "2.5.29.37")
                {
                    X509EnhancedKeyUsageExtension usage = (X509EnhancedKeyUsageExtension)extension;
                    OidCollection os = usage.EnhancedKeyUsages;
                    foreach (Oid oid in os)
                        if (oid.Value == cntEmailUsage)
                        {
                            haveEMailUsage = false;
                            break;
                        }
                }
            }

            // Each failed check appends " name;" to the header; valid starts true and any failure
            // turns it false for good.
            if (haveEMailUsage)
                errorText = string.Format("{0} {1};", errorText, "защита электронной почты");
            valid &= !haveEMailUsage;

            // Both bounds are compared in UTC, so the outcome does not depend on the local time
            // zone.
            if (cert.NotAfter.ToUniversalTime() < DateTime.Now.ToUniversalTime() ||
                cert.NotBefore.ToUniversalTime() > DateTime.Now.ToUniversalTime())
            {
                errorText = string.Format("{0} {1};", errorText, "по времени");
                valid = false;
            }

            // The signature and public-key checks use the same OIDs as FilterCryptoPro and
            // FilterCryptoProPublicKey.
            if (cert.SignatureAlgorithm.Value != SignAlgCryptoPro)
            {
                errorText = string.Format("{0} {1};", errorText, "алгоритм подписи не ГОСТ Р 34.11/34.10-2001");
                valid = false;
            }

            if (cert.PublicKey.Oid.Value != AlgPublicKeyCryptoPro)
            {
                errorText = string.Format("{0} {1};", errorText, "алгоритм открытого ключа не ГОСТ Р 34.10-2001");
                valid = false;
            }

            // Same chain policy as the UI selection: current user context and offline revocation
            // only.
            X509Chain chain = new X509Chain(false);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            bool validRes = false;
            if (!chain.Build(cert))
            {
                string resChain = @"Невозможно проверить цепочку сертификата {0} : ";
                foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                {
                    // validRes becomes true only for a status other than unknown or offline
                    // revocation, so a chain that fails only on revocation lookup still counts as
                    // passing.
                    if ((chainStatus.Status != X509ChainStatusFlags.RevocationStatusUnknown) &&
                        (chainStatus.Status != X509ChainStatusFlags.OfflineRevocation))
                    {
                        validRes = true;
                        resChain += chainStatus.StatusInformation;
                    }
                }
                // In that case errorText is set from resChain, with the certificate's simple name
                // put in its {0}, and the failing statuses' texts follow.
                if (validRes)
                {
                    errorText = string.Format(resChain, cert.GetNameInfo(X509NameType.SimpleName, false));
                    valid = false;
                }
            }
            // Reset drops the chain elements once the result has been read.
            chain.Reset();

            // The private-key check runs only when the caller asks for it.
            if (isHasPrivateKey && !cert.HasPrivateKey)
            {
                errorText = string.Format("{0} {1};", errorText, "наличие закрытого ключа");
                valid = false;
            }

            // ErrorText is always set; on success it holds only the header, so callers should rely
            // on the return value.
            ErrorText = errorText;
            return valid;
        }
    }
}
