/*
 * Validates licence keys. CheckLicence base64-decodes a key, RSA-decrypts it in 512-byte blocks
 * with the application key passed to the constructor, loads the plaintext as XML and accepts it
 * only if the Signatur element's signature verifies over the remaining document with the built-in
 * public key and SHA-1. CheckLicenceSignatureOnly skips the decryption and verifies plain base64
 * XML the same way. Both return false on any exception, and both hand back an empty document when
 * verification fails.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Torvarix
{
    public class Licensing : IDisposable
    {
        private const string PelvaNiaPublicKey =
            "<RSAKeyValue><Modulus>pbvn+PyJasvqhcjJfgPzHnA1ItZcjcYCu+qddIbadZSUdTs5wbUYMBStnXb6yqLhFTh06fhp6VPe4dsqSg7l0zoCqxy5/egUgHeM4cKYkeWeLXrG1axYyVN9Om00pUNZAOsRzKOKWuFBUxVBnF4TgaNB41AKVHC0QgeMdkQ/kaGgpIIEqkjXX0MtUXzFi7bTMrX4H3GNJfGgWfutYLSOmoAxAjJt8Syvac9OIWeKUO/AWrfL0ZQjHBo5/i9VxFl44Ssl/crJfTkk0aEdYoBMDEnw+UojUDtoJFCJZbhM8fKFIuTlMGLy+t/3R/e6f/p5dVUicAEm2Z3QBwJbMCIv34y2yBTpDwr5RsxlzMhGZXi88rwA/WOyFtlRJafYqbHs0fohgtiJgzgsdeOQ1hO/rupBfq8zezqQykyFQghPbK5dVGUjXOaSgtzrJKG4qtIi4IX01dwawgBtjqCM9TTlw2Ysq8ny63GOqT2h+mFNoLRG2fJGLCcWJYvA9z90ahgzQztzCXYblVO1CLf+B2RT9IOVYWkxvHj9pr1SbACoLNUV20li2veOYnYwZc9rhwKeKofxaPCLieQonF76+zPZsXaKA+tivyTg4barlG+k8z3k1qCT1xdmBPsJyWXDq7xpHbV3N5DcsVcm1DMP25X0SLFFQkRm/x7Z3A6Sttazwpc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Holds the application key used for decryption; it stays null with the parameterless
        /// constructor, so CheckLicence's Decrypt call throws there and the method returns false.
        /// </summary>
        private readonly RSACryptoServiceProvider _rsaCspApp;
        private readonly RSACryptoServiceProvider _rsaCspPelvaNia;

        #region Constructors

        /// <summary>
        ///     PelvaNia Constructor
        /// </summary>
        public Licensing()
        {
            // The 4096 size only seeds the provider; FromXmlString replaces it with the imported
            // public key, which can verify signatures but not decrypt.
            _rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            _rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);

            _rsaCspApp = null;
        }

        /// <summary>
        ///     "Normal" Constructor
        /// </summary>
        public Licensing(string appKeyString)
        {
            _rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            _rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);

            _rsaCspApp = new RSACryptoServiceProvider(4096);
            // appKeyString must include the private key parts, because CheckLicence calls Decrypt
            // with it.
            _rsaCspApp.FromXmlString(appKeyString);
        }

        #endregion

        /// <summary>
        ///     Check licences and return license file (XML content) if the licence key is valid. The contentXml is not valid if
        ///     the method returns false.
        /// </summary>
        public bool CheckLicence(string licenceKey, out XmlDocument contentXml)
        {
            var isLicenseKey = false;
            contentXml = new XmlDocument();
            // A null XmlResolver stops LoadXml from resolving external entities or DTDs referenced
            // by the licence text.
            contentXml.XmlResolver = null;

            try
            {
                // Only Environment.NewLine sequences are stripped, so keys wrapped over lines with
                // that separator still decode.
                var contentByte = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, string.Empty));
                var contentDecryptedByte = new byte[0];
                var i = 0;

                byte[] partCrypted;

                // Each 512-byte block is one RSA ciphertext of a 4096-bit key (4096 / 8 = 512),
                // decrypted with PKCS#1 v1.5 padding and appended; e.g. a 1024-byte key is read at
                // offsets 0 and 512. A length that is not a multiple of 512 makes GetPartArray
                // read past the end, which throws and yields false.
                do
                {
                    partCrypted = GetPartArray(contentByte, i, 512);

                    contentDecryptedByte = contentDecryptedByte.Concat(_rsaCspApp.Decrypt(partCrypted, false)).ToArray();
                    i += 512;
                } while (i < contentByte.Length);

                // Each decrypted byte becomes the char with the same code; bytes are not decoded
                // as UTF-8.
                contentXml.LoadXml(GetString(contentDecryptedByte));

                // The signature sits inside the signed document, so it is removed before hashing
                // to reproduce the content it was computed over; only the first Signatur element
                // is used, and a key without one returns false with the loaded document left in
                // contentXml.
                var sigNode = contentXml.SelectSingleNode("//Signatur");

                if (sigNode != null)
                {
                    var signature = Convert.FromBase64String(sigNode.InnerText);

                    if (sigNode.ParentNode != null)
                        sigNode.ParentNode.RemoveChild(sigNode);

                    if (contentXml.DocumentElement != null)
                    {
                        // The root element's OuterXml is UTF-8 encoded and verified, so any change
                        // to the XML text, even whitespace, breaks verification.
                        if (_rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml),
                            new SHA1CryptoServiceProvider(), signature))
                        {
                            isLicenseKey = true;
                        }
                        else
                        {
                            // Replaces the loaded content, so a caller cannot use unverified
                            // licence data.
                            contentXml = new XmlDocument();
                        }
                    }
                }

            }
            catch
            {
                isLicenseKey = false;
            }

            return isLicenseKey;
        }

        /// <summary>
        ///     check only PelvaNia signature for llicence file. Do NOT use this method for in license checking, use "CheckLicence"
        ///     instead.
        /// </summary>
        public bool CheckLicenceSignatureOnly(string licenceKey, out XmlDocument contentXml)
        {
            var isLicenceSignatureValid = false;
            contentXml = new XmlDocument();
            contentXml.XmlResolver = null;

            try
            {
                // Here the key is plain base64 XML; each byte is taken as one char, as in
                // GetString.
                var message = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, string.Empty));
                var sbuilder = new StringBuilder();
                foreach (var t in message)
                {
                    sbuilder.Append((char)t);
                }
                contentXml.LoadXml(sbuilder.ToString());

                var sigNode = contentXml.SelectSingleNode("//Signatur");

                if (sigNode != null)
                {
                    var signature = Convert.FromBase64String(sigNode.InnerText);

                    if (sigNode.ParentNode != null)
                        sigNode.ParentNode.RemoveChild(sigNode);

                    if (_rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml),
                        new SHA1CryptoServiceProvider(), signature))
                    {
                        isLicenceSignatureValid = true;
                    }
                    else
                    {
                        contentXml = new XmlDocument();
                    }
                }
            }
            catch (Exception)
            {
                isLicenceSignatureValid = false;
            }

            return isLicenceSignatureValid;
        }

        #region Helper Methods

        /// <summary>
        /// Copies count bytes from start without clamping; start + count beyond the input throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static byte[] GetPartArray(byte[] inputArray, int start, int count)
        {
            var outputArray = new byte[count];

            for (var i = start; i < start + count; i++)
            {
                outputArray[i - start] = inputArray[i];
            }

            return outputArray;
        }

        private static string GetString(byte[] inputBytes)
        {
            var sbuilder = new StringBuilder();
            foreach (var t in inputBytes)
            {
                sbuilder.Append(Convert.ToChar(t));
            }

          return sbuilder.ToString();
        }

        private static byte[] GetByteArray(string inputStr)
        {
            return GetByteArray(inputStr, 0, inputStr.Length);
        }

        /// <summary>
        /// Count is clamped to the string end, the chars are UTF-8 encoded into a buffer of 2 *
        /// count bytes, and the result is trimmed to the bytes written; e.g. "abc" writes 3 of 6
        /// bytes and returns those 3.
        /// </summary>
        private static byte[] GetByteArray(string inputStr, int start, int count)
        {
            if (start + count > inputStr.Length)
                count = inputStr.Length - start;

            var outputArray = new byte[2 * count];

            var numOfByte = Encoding.UTF8.GetBytes(inputStr, start, count, outputArray, 0);
            var array = GetPartArray(outputArray, 0, numOfByte);

            return array;
        }

        #endregion

        public void Dispose()
        {
        }
    }
}
