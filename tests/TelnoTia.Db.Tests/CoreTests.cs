/*
 * Tests the static helpers for signing and checking license XML, for symmetric encryption and
 * salted hashing, and for the integer day keys in TimeId. The license tests each make a fresh RSA
 * key pair, sign with its private half and pass the public half to the readers. A read without a
 * key must fail for a document signed by that pair. The constructor makes sure the process-wide
 * translation table has an entry for the current language before any test body runs.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using TelnoTia.Db;
using Xunit;

namespace TelnoTia.Db.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test, but it only
        /// fills the table when nothing has set it yet and keeps one already there.
        /// </summary>
        public CoreTests()
        {
            // what MultiLanguageUtils.Init leaves behind when the model has no translations
            if (MultiLanguageUtils.Translations == null)
                MultiLanguageUtils.Translations = new Dictionary<string, Dictionary<string, string>> { { MultiLanguageUtils.CurrentLanguage, new Dictionary<string, string>() } };
        }

        /// <summary>
        /// The expiry is written day.month.year, so 31.12.2099 reads back as 31 December 2099. The
        /// restriction Partial only takes effect once that date is past.
        /// </summary>
        private const string LicenseXml = "<license><companyName>ACME</companyName><expired>31.12.2099</expired><restrictType>Partial</restrictType></license>";

        [Fact]
        public void C14_Licence_NotSignedByOwner_IsInvalid_AndOwnKeyRoundTrips()
        {
            string privateKey;
            string publicKey;
            // The XML from ToXmlString(true) carries the private parameters used for signing, and
            // ToXmlString(false) carries only the public ones used for checking.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                privateKey = rsa.ToXmlString(true);
                publicKey = rsa.ToXmlString(false);
            }
            var signed = CryptoUtility.SignXml(LicenseXml, privateKey);

            // The embedded key's owner did not sign it: no access, no data read from it
            Assert.Equal(LicenseRestrictType.Invalid, CryptoUtility.GetCurrentRestrict(signed));
            // Unsigned XML is Invalid too, as is XML signed by a key the call is not given.
            Assert.Equal(LicenseRestrictType.Invalid, CryptoUtility.GetCurrentRestrict(LicenseXml));
            Assert.False(CryptoUtility.VerifyXml(signed));
            // Without a matching key, the readers throw rather than return unchecked data.
            Assert.Throws<LicenseInvalidSignException>(() => CryptoUtility.GetExpireDate(signed));
            Assert.Throws<LicenseInvalidSignException>(() => CryptoUtility.GetCompanyName(signed));

            // With the caller's own key pair the signature holds and the data is read
            Assert.True(CryptoUtility.VerifyXml(signed, publicKey));
            // None, not Partial, because 31.12.2099 is still ahead; the next test shows Partial
            // once the date is past.
            Assert.Equal(LicenseRestrictType.None, CryptoUtility.GetCurrentRestrict(signed, publicKey));
            Assert.Equal(new DateTime(2099, 12, 31), CryptoUtility.GetExpireDate(signed, publicKey));
            Assert.Equal("ACME", CryptoUtility.GetCompanyName(signed, publicKey));
            // Changing any signed text after signing makes the signature fail.
            Assert.False(CryptoUtility.VerifyXml(signed.Replace("ACME", "EVIL"), publicKey));
        }

        [Fact]
        public void C14_Licence_ExpiredGivesItsRestriction()
        {
            string privateKey, publicKey;
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                privateKey = rsa.ToXmlString(true);
                publicKey = rsa.ToXmlString(false);
            }
            // Replacing 2099 with 2001 gives an expiry of 31.12.2001, which is past, so the stored
            // Partial applies.
            var expired = CryptoUtility.SignXml(LicenseXml.Replace("2099", "2001"), privateKey);
            Assert.Equal(LicenseRestrictType.Partial, CryptoUtility.GetCurrentRestrict(expired, publicKey));
            var noDate = CryptoUtility.SignXml("<license><restrictType>Partial</restrictType></license>", privateKey);
            // A license with no expiry element is Invalid, and reading its date raises a format
            // error rather than a signature error.
            Assert.Equal(LicenseRestrictType.Invalid, CryptoUtility.GetCurrentRestrict(noDate, publicKey));
            Assert.Throws<LicenseInvalidFormatException>(() => CryptoUtility.GetExpireDate(noDate, publicKey));
        }

        [Fact]
        public void C15_Encryption_RoundTrip_AndPasswordHash()
        {
            // Cyrillic and Latin text together check that non-ASCII characters survive the round
            // trip.
            var data = CryptoUtility.EncryptData("секрет secret", "key1");
            Assert.Equal("секрет secret", CryptoUtility.DecryptData(data, "key1"));
            // The same text and key encrypt to different output each call, so callers cannot
            // compare ciphertexts for equality.
            Assert.NotEqual(data, CryptoUtility.EncryptData("секрет secret", "key1"));
            string wrongKey = null;
            // A wrong key may either throw or give other text; both pass, and on a throw wrongKey
            // stays null.
            try { wrongKey = CryptoUtility.DecryptData(data, "key2"); } catch (CryptographicException) { }
            Assert.NotEqual("секрет secret", wrongKey);

            var hash = CryptoUtility.GenerateHash("pass", "salt");
            // The hash is a 128-character string, equal for equal password and salt and changed by
            // any change of salt.
            Assert.Equal(128, hash.Length);
            Assert.Equal(hash, CryptoUtility.GenerateHash("pass", "salt"));
            Assert.NotEqual(hash, CryptoUtility.GenerateHash("pass", "salt2"));
        }

        [Fact]
        public void C18_TimeId_Conversions()
        {
            // Dates map to yyyymmdd integers, 2024-03-15 to 20240315, and DateTime.MinValue maps
            // to -1.
            Assert.Equal(20240315, TimeId.FromDate(new DateTime(2024, 3, 15)));
            Assert.Equal(-1, TimeId.FromDate(DateTime.MinValue));
            Assert.Equal(new DateTime(2024, 3, 15), TimeId.TimeIdToDate(20240315));
            Assert.Equal(20240315, TimeId.ToTimeId(20240315L));
            // An OLE Automation date serial, formatted as a whole number, also converts to the
            // same day key.
            Assert.Equal(20240315, TimeId.ToTimeId(new DateTime(2024, 3, 15).ToOADate().ToString("0")));
            Assert.Equal(1, TimeId.Quarter(20240315));
            Assert.Equal(2, TimeId.HalfYear(20240715));
            // Quarter 3 of 2024 starts on 1 July, giving 20240701.
            Assert.Equal(20240701, TimeId.FromQuarter(2024, 3));
            // Moving 31 January 2024 on by a year and a month lands in February 2025, which has 28
            // days, so the day is clamped to 20250228.
            Assert.Equal(20250228, TimeId.AdjustTimeId(20240131, 1, 1, 0));
        }
    }
}
