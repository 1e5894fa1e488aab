/*
 * Checks, reads and creates RSA-signed XML license documents, and also offers AES string
 * encryption and salted SHA-512 hashing. Each license reader first runs VerifyXml, using the
 * embedded key unless other key XML is passed. It then parses the text again and requires exactly
 * one element of each tag it reads. GetCurrentRestrict turns any failure into
 * LicenseRestrictType.Invalid, while GetExpireDate and GetCompanyName throw license exceptions
 * instead. SignXml produces the enveloped signature that VerifyXml checks, and EncryptData and
 * DecryptData share one layout: the IV followed by the ciphertext.
 */
namespace TelnoTia.Db
{
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Web;
    using System.Xml;
    using System.IO;
    using static TelnoTia.Db.MultiLanguageUtils;

    public class CryptoUtility
    {
        public const string LicenseExpireHeader = "taldenia-license-expire";

        /// <summary>
        /// RSA key in the XML form read by FromXmlString, holding only modulus and exponent, so it
        /// can verify signatures but not create them; it is the default for every verifying method.
        /// </summary>
        private const string openKey = "<RSAKeyValue><Modulus>ucw1NBwykfmHaugxhl4/X96uG6rKEoeg7REG88sqT84GdLxZEXojpI/H3bx86OI53pu7cJYF6PyN9B8yEyXob8+JfBRJuvz/5w1FwpgZV9F1p4GXoPe3vQqckSS465hsg7uZr7oUOtAiJ8FLxqzXqrhbuJKAw8hSXa+fUh3DxVc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Получение текущих прав доступа
        /// </summary>
        public static LicenseRestrictType GetCurrentRestrict(string XmlDoc, string XmlSign = openKey)
        {
            LicenseRestrictType restrict = LicenseRestrictType.Invalid;

            try
            {
                if (!VerifyXml(XmlDoc, XmlSign))
                {
                    restrict = LicenseRestrictType.Invalid;
                }
                else
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, external resources referenced by the license text are not
                    // fetched during parsing.
                    doc.XmlResolver = null;

                    doc.LoadXml(XmlDoc);
                    XmlNodeList expiredelemnts = doc.GetElementsByTagName("expired");

                    //Проверим дату лицензии
                    if (expiredelemnts.Count != 1)
                    {
                        restrict = LicenseRestrictType.Invalid;
                    }
                    else
                    {
                        // The literal pattern demands a two-digit day and month and a four-digit
                        // year separated by dots; any other text throws and ends in the catch
                        // below as Invalid.
                        DateTime expiredate = DateTime.ParseExact(expiredelemnts[0].InnerText, "dd.MM.yyyy", null);
                        XmlNodeList restrictelemnts = doc.GetElementsByTagName("restrictType");

                        //Проверяем правильно заполнение XML файла с ограничениями
                        if (restrictelemnts.Count != 1)
                        {
                            restrict = LicenseRestrictType.Invalid;
                        }
                        //Если лицензия не истекла - доступ неограничен
                        else if (expiredate.AddDays(1d) > DateTime.Now)
                        {
                            // Adding one day keeps the expiry day itself valid: an expiry of day D
                            // parses to midnight starting D, the limit becomes midnight starting
                            // D+1, so access stays unrestricted through all of D.
                            restrict = LicenseRestrictType.None;
                        }
                        else
                        {
                            //Выдаем правильный тип ограничения
                            Enum.TryParse<LicenseRestrictType>(restrictelemnts[0].InnerText, true, out restrict);
                        }
                    }
                }

                // After expiry, restrict holds the case-insensitive parse of restrictType; if that
                // text names no member, TryParse has set it to the enum's zero value.
                return restrict;
            }
            catch (Exception)
            {
                // Malformed XML, a bad date, and the exceptions VerifyXml throws for zero or
                // several Signature elements all end here as Invalid.
                return LicenseRestrictType.Invalid;
            }
        }

        /// <summary>
        /// Проверка подписи XML
        /// </summary>
        public static bool VerifyXml(string XmlDoc, string XmlSign = openKey)
        {
            // Check arguments.
            if (XmlDoc == null)
                throw new ArgumentException("XmlDoc");

            if (XmlSign == null)
                throw new ArgumentException("XmlSign");

            // This static setting makes every RSACryptoServiceProvider created afterwards in the
            // process use the machine key store instead of the user store.
            RSACryptoServiceProvider.UseMachineKeyStore = true;

            RSACryptoServiceProvider Key = new RSACryptoServiceProvider();

            Key.FromXmlString(XmlSign);

            // Create a new XML document.
            XmlDocument xmlDocument = new XmlDocument();
            // Whitespace must stay exactly as signed, because the digest covers the text nodes;
            // reformatting the license would make CheckSignature fail.
            xmlDocument.PreserveWhitespace = true;
            xmlDocument.XmlResolver = null;

            // Load the passed XML string.
            xmlDocument.LoadXml(XmlDoc);

            // Create a SignedXml object.
            SignedXml signedXml = new SignedXml(xmlDocument);

            // Find the "Signature" node and create a new
            // XmlNodeList object.
            XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature");

            // Throw an exception if no signature was found.
            if (nodeList.Count <= 0)
            {
                throw new CryptographicException("Verification failed: No Signature was found in the document.");
            }

            // Throw an exception if more than one signature was found.
            if (nodeList.Count >= 2)
            {
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");
            }

            // Load the first <signature> node.
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(Key);
        }

        /// <summary>
        /// Создание цифровой подписи XMl
        /// </summary>
        public static string SignXml(string XmlDoc, string XmlSign)
        {
            if (XmlDoc == null)
            {
                throw new ArgumentException("XmlDoc");
            }
            if (XmlSign == null)
            {
                throw new ArgumentException("XmlSign");
            }

            CspParameters cspParams = new CspParameters();

            cspParams.KeyContainerName = "11";

            // The provider opens or creates the named container, then FromXmlString replaces its
            // key with the one in XmlSign, which must include private parameters for
            // ComputeSignature to succeed.
            RSACryptoServiceProvider Key = new RSACryptoServiceProvider(cspParams);

            Key.FromXmlString(XmlSign);

            XmlDocument xmlDocument = new XmlDocument();

            xmlDocument.PreserveWhitespace = true;
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(XmlDoc);

            SignedXml signedXml = new SignedXml(xmlDocument);

            signedXml.SigningKey = Key;

            Reference reference = new Reference();

            // An empty Uri references the whole document, so every element, including expired,
            // restrictType and companyName, is covered by the digest.
            reference.Uri = "";

            // The enveloped transform leaves the Signature element out of the digest, which lets
            // it be appended inside the signed root and still verify.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();

            reference.AddTransform(env);

            signedXml.AddReference(reference);

            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // The signature becomes the last child of the root; since VerifyXml rejects more than
            // one Signature, signing an already signed document yields output that fails
            // verification.
            xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(xmlDigitalSignature, true));

            StringBuilder output = new StringBuilder();
            // The writer must be disposed before output is read so its buffered content reaches
            // the StringBuilder.
            using (var writer = XmlWriter.Create(output))
            {
                xmlDocument.WriteContentTo(writer);
            }

            return output.ToString();
        }

        /// <summary>
        /// Получение даты истечения срока лицензии из XML файла
        /// </summary>
        public static DateTime GetExpireDate(string XmlDoc, string XmlSign = openKey)
        {
            // Errors raised inside VerifyXml, such as a missing Signature or malformed XML, escape
            // as their own exception types, not as license exceptions.
            if (!VerifyXml(XmlDoc, XmlSign))
            {
                throw new LicenseInvalidSignException(Resources.ASPXLicenseInvalid);
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            doc.LoadXml(XmlDoc);
            XmlNodeList nodes = doc.GetElementsByTagName("expired");

            if (nodes.Count != 1)
            {
                throw new LicenseInvalidFormatException(Resources.ASPXLicenseInvalid);
            }

            try
            {
                return DateTime.ParseExact(nodes[0].InnerText, "dd.MM.yyyy", null);
            }
            catch (Exception)
            {
                throw new LicenseInvalidFormatException(Resources.ASPXLicenseInvalid);
            }
        }

        /// <summary>
        /// Получение имен компаний из XML файла
        /// </summary>
        public static string GetCompanyName(string XmlDoc, string XmlSign = openKey)
        {
            if (!VerifyXml(XmlDoc, XmlSign))
            {
                throw new LicenseInvalidSignException(Resources.ASPXLicenseInvalid);
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            doc.LoadXml(XmlDoc);
            XmlNodeList nodes = doc.GetElementsByTagName("companyName");

            // лицензия не действительна!
            if (nodes.Count != 1)
            {
                throw new LicenseInvalidFormatException(Resources.ASPXLicenseInvalid);
            }

            // InnerText joins the text of all descendants, so any markup nested inside companyName
            // is dropped.
            return nodes[0].InnerText;
        }

        /// <summary>
        /// Расшифровка строки
        /// </summary>
        public static string DecryptData(byte[] data, string key)
        {
            SymmetricAlgorithm alg = SymmetricAlgorithm.Create("Aes");
            SHA256 sha256 = SHA256.Create();

            // The key is the SHA-256 of the UTF-8 passphrase, 32 bytes, so AES runs with a 256-bit
            // key in its default CBC mode with PKCS7 padding, matching EncryptData.
            alg.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));

            MemoryStream ms = new MemoryStream();
            int dataIndex = 0;
            byte[] iv = new byte[alg.IV.Length];

            // The first IV-length bytes, 16 for AES, are the IV that EncryptData wrote in clear;
            // the remainder is ciphertext.
            Array.Copy(data, iv, iv.Length);
            alg.IV = iv;
            dataIndex += alg.IV.Length;

            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);

            cs.Write(data, dataIndex, data.Length - dataIndex);
            // FlushFinalBlock strips the padding; a wrong passphrase or altered data usually fails
            // here with a CryptographicException.
            cs.FlushFinalBlock();

            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Шифрование строки
        /// </summary>
        public static byte[] EncryptData(string data, string key)
        {
            byte[] encDataByte = Encoding.UTF8.GetBytes(data);
            
            SymmetricAlgorithm alg = SymmetricAlgorithm.Create("Aes");
            SHA256 sha256 = SHA256.Create();

            alg.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));

            MemoryStream ms = new MemoryStream();

            // A fresh random IV on each call makes equal inputs encrypt differently. Example: a
            // 5-byte string pads to one 16-byte block, so the result is 16 IV bytes plus 16 cipher
            // bytes, 32 in all.
            alg.GenerateIV();
            ms.Write(alg.IV, 0, alg.IV.Length);

            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(encDataByte, 0, encDataByte.Length);
            cs.FlushFinalBlock();

            return ms.ToArray();
        }

        /// <summary>
        /// Формирование хэша
        /// </summary>
        public static string GenerateHash(string password, string salt)
        {
            SHA512Managed sha = new SHA512Managed();
            // Encoding.Unicode is UTF-16LE, two bytes per character of password followed by salt;
            // a comparison must hash with the same salt in the same order.
            byte[] data = Encoding.Unicode.GetBytes(password + salt);

            // SHA-512 gives 64 bytes; BitConverter writes them as uppercase hex pairs joined by
            // dashes, and removing the dashes leaves 128 characters.
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
        }
    }
}
