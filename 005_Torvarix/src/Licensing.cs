using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
// ReSharper disable once CheckNamespace

namespace Torvarix
{
    /// <summary>
    /// This class is for licenscing and source code edit protection. 
    /// The protection works offline, that means it is not necessary to contact a server at runtime. 
    /// </summary>
    public class Licensing : IDisposable
    {
        /// <summary>
        /// Our public key. The public key is for checking whether our registered users own a valid licence.
        /// </summary>
        // This is for signature checking and therefore don't need to be protected.
        // ReSharper disable once InconsistentNaming
        private const string PelvaNiaPublicKey = "<RSAKeyValue><Modulus>pbvn+PyJasvqhcjJfgPzHnA1ItZcjcYCu+qddIbadZSUdTs5wbUYMBStnXb6yqLhFTh06fhp6VPe4dsqSg7l0zoCqxy5/egUgHeM4cKYkeWeLXrG1axYyVN9Om00pUNZAOsRzKOKWuFBUxVBnF4TgaNB41AKVHC0QgeMdkQ/kaGgpIIEqkjXX0MtUXzFi7bTMrX4H3GNJfGgWfutYLSOmoAxAjJt8Syvac9OIWeKUO/AWrfL0ZQjHBo5/i9VxFl44Ssl/crJfTkk0aEdYoBMDEnw+UojUDtoJFCJZbhM8fKFIuTlMGLy+t/3R/e6f/p5dVUicAEm2Z3QBwJbMCIv34y2yBTpDwr5RsxlzMhGZXi88rwA/WOyFtlRJafYqbHs0fohgtiJgzgsdeOQ1hO/rupBfq8zezqQykyFQghPbK5dVGUjXOaSgtzrJKG4qtIi4IX01dwawgBtjqCM9TTlw2Ysq8ny63GOqT2h+mFNoLRG2fJGLCcWJYvA9z90ahgzQztzCXYblVO1CLf+B2RT9IOVYWkxvHj9pr1SbACoLNUV20li2veOYnYwZc9rhwKeKofxaPCLieQonF76+zPZsXaKA+tivyTg4barlG+k8z3k1qCT1xdmBPsJyWXDq7xpHbV3N5DcsVcm1DMP25X0SLFFQkRm/x7Z3A6Sttazwpc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// For our internal work we need always ours cryptographic service provider.
        /// </summary>
        private readonly RSACryptoServiceProvider _rsaCspPelvaNia;

        /// <summary>
        /// For the user we need the users cryptographic service provider
        /// </summary>
        private readonly RSACryptoServiceProvider _rsaCspApp;

        /// <summary>
        /// Initializes a new instance of the <see cref="Licensing"/> class.
        /// Only initializes the _rsaCspPelvaNia object for later use of PelvaNia's public key
        /// </summary>
        public Licensing()
        {
            // The 4096 size only applies to a generated key; FromXmlString replaces it with the
            // imported one.
            this._rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            this._rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);
            // Without an application key, CheckLicence fails on the null provider inside its try
            // block and returns false; only CheckLicenceSignatureOnly works with this instance.
            this._rsaCspApp = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Licensing"/> class.
        /// </summary>
        /// <param name="appKeyString">The application's public key.</param>
        public Licensing(string appKeyString)
        {
            this._rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            this._rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);

            this._rsaCspApp = new RSACryptoServiceProvider(4096);
            // Decrypt in CheckLicence needs the private part of this key.
            this._rsaCspApp.FromXmlString(appKeyString);
        }

        /// <summary>
        /// Checks Licence encryption & signature
        /// </summary>
        /// <param name='licenceKey'>The licence key.</param>
        /// <param name='contentXml'>Content XML of the licence.</param>
        /// <returns>A <see cref="bool"/> indicating whether the licence was valid or not.</returns>
        public bool CheckLicence(string licenceKey, out XmlDocument contentXml)
        {
            bool saveLicence = false;
            contentXml = new XmlDocument();
            try
            {
                // Decrypt with app certificate
                byte[] encryptedSignature = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, string.Empty));
                byte[] decryptSignature = new byte[] { };
                int start = 0;
                // Each 512-byte block is decrypted separately with PKCS#1 v1.5 padding (false
                // disables OAEP), and the plaintexts are concatenated. The loop runs at least
                // once, so empty input throws and ends in false. A length that is not a multiple
                // of 512 overruns in GetPartArray and also yields false.
                do
                {
                    byte[] plainSignature = GetPartArray(encryptedSignature, start, 512);
                    decryptSignature = decryptSignature.Concat(this._rsaCspApp.Decrypt(plainSignature, false)).ToArray();
                    start = start + 512;
                }
                while (start < encryptedSignature.Length);

                // Each decrypted byte becomes one char, with no multi-byte decoding.
                contentXml.LoadXml(GetString(decryptSignature));

                // check our signature
                XmlNode signatureNode = contentXml.SelectSingleNode("//Signatur");
                // The signature covers the document without its Signatur node, so the node is
                // removed before the UTF-8 bytes of the root element's OuterXml are verified with
                // SHA1.
                if (signatureNode != null)
                {
                    byte[] signature = Convert.FromBase64String(signatureNode.InnerText);

                    if (signatureNode.ParentNode != null)
                    {
                        signatureNode.ParentNode.RemoveChild(signatureNode);
                    }

                    if (contentXml.DocumentElement != null)
                    {
                        if (this._rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml), new SHA1CryptoServiceProvider(), signature))
                        {
                            saveLicence = true;
                        }
                        else
                        {
                            // A failed check clears contentXml so that no unverified content is
                            // handed back.
                            contentXml = new XmlDocument();
                        }
                    }
                }
            }
            catch
            {
                // Any exception, such as bad Base64, bad XML or bad padding, yields false.
                saveLicence = false;
            }

            return saveLicence;
        }

        /// <summary>
        /// Checks the licence signature only.
        /// This method is for plug-ins that needs to check the signature but no encryption
        /// </summary>
        /// <param name="licenceKey">The licence key</param>
        /// <param name="contentXml">Content XML of the licence.</param>
        /// <returns>A <see cref="bool"/> indicating whether the licence was valid or not.</returns>
        public bool CheckLicenceSignatureOnly(string licenceKey, out XmlDocument contentXml)
        {
            bool saveLicence = false;
            contentXml = new XmlDocument();
            try
            {
                // make byte[] to string
                byte[] decryptSignature = Convert.FromBase64String(licenceKey.Replace(
                    Environment.NewLine,
                    string.Empty));

                StringBuilder licence = new StringBuilder();

                // Here the Base64 payload is the plain licence XML; each byte becomes one char and
                // nothing is decrypted.
                foreach (byte b_chr in decryptSignature)
                {
                    licence.Append((char)b_chr);
                }

                contentXml.LoadXml(licence.ToString());

                // check our signature
                {
                    XmlNode signatureNode = contentXml.SelectSingleNode("//Signatur");
                    if (signatureNode != null)
                    {
                        byte[] signature = Convert.FromBase64String(signatureNode.InnerText);

                        signatureNode.ParentNode?.RemoveChild(signatureNode);

                        if (this._rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml),
                            new SHA1CryptoServiceProvider(),
                            signature) == true)
                        {
                            saveLicence = true;
                        }
                        else
                        {
                            contentXml = new XmlDocument();
                        }
                    }
                }
            }
            catch (Exception)
            {
                saveLicence = false;
            }

            return saveLicence;
        }

        /// <summary>
        /// Gets the part array.
        /// </summary>
        /// <param name="inputArray">The input APP.</param>
        /// <param name="start">The start index.</param>
        /// <param name="count">The count.</param>
        /// <returns>A new byte array of the specified length out of the original.</returns>
        private static byte[] GetPartArray(byte[] inputArray, int start, int count)
        {
            // There is no padding, so start plus count past the input end throws. For a 1000-byte
            // input, start 512 with count 512 fails at index 1000.
            byte[] partArray = new byte[count];
            for (int i = start; i < (start + count); i++)
            {
                partArray[i - start] = inputArray[i];
            }

            return partArray;
        }

        /// <summary>
        /// Gets the string.
        /// </summary>
        /// <param name="inputBytes">The input bytes.</param>
        /// <returns>A string of the input bytes.</returns>
        private static string GetString(IEnumerable<byte> inputBytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in inputBytes)
            {
                sb.Append(Convert.ToChar(b));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the byte array.
        /// </summary>
        /// <param name="inputStr">The input string.</param>
        /// <returns>A byte array with the string's length out of the input string.</returns>
        private static byte[] GetByteArray(string inputStr)
        {
            return GetByteArray(inputStr, 0, inputStr.Length);
        }

        /// <summary>
        /// Gets the byte array.
        /// </summary>
        /// <param name="inputStr">The input string.</param>
        /// <param name="start">The start index.</param>
        /// <param name="count">The count.</param>
        /// <returns>A byte array out of the input string.</returns>
        private static byte[] GetByteArray(string inputStr, int start, int count)
        {
            // The count is clamped to the end of the string; for example, length 10, start 8 and
            // count 5 give a count of 2.
            if ((start + count) > inputStr.Length)
            {
                count = inputStr.Length - start;
            }

            byte[] bytes = new byte[2 * count];
            int length = System.Text.Encoding.UTF8.GetBytes(inputStr, start, count, bytes, 0);
            // The result is trimmed to the bytes actually written.
            return GetPartArray(bytes, 0, length);
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // nothing to dispose
        }

        #endregion
    }

}
