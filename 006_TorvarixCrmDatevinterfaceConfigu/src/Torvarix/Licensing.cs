using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Torvarix
{
    /// <summary>
    /// Checks licence files signed with the built-in public key; the optional application key
    /// decrypts encrypted licences.
    /// </summary>
    public class Licensing : IDisposable
    {
        #region Fields (3)

        private const string PelvaNiaPublicKey = "<RSAKeyValue><Modulus>pbvn+PyJasvqhcjJfgPzHnA1ItZcjcYCu+qddIbadZSUdTs5wbUYMBStnXb6yqLhFTh06fhp6VPe4dsqSg7l0zoCqxy5/egUgHeM4cKYkeWeLXrG1axYyVN9Om00pUNZAOsRzKOKWuFBUxVBnF4TgaNB41AKVHC0QgeMdkQ/kaGgpIIEqkjXX0MtUXzFi7bTMrX4H3GNJfGgWfutYLSOmoAxAjJt8Syvac9OIWeKUO/AWrfL0ZQjHBo5/i9VxFl44Ssl/crJfTkk0aEdYoBMDEnw+UojUDtoJFCJZbhM8fKFIuTlMGLy+t/3R/e6f/p5dVUicAEm2Z3QBwJbMCIv34y2yBTpDwr5RsxlzMhGZXi88rwA/WOyFtlRJafYqbHs0fohgtiJgzgsdeOQ1hO/rupBfq8zezqQykyFQghPbK5dVGUjXOaSgtzrJKG4qtIi4IX01dwawgBtjqCM9TTlw2Ysq8ny63GOqT2h+mFNoLRG2fJGLCcWJYvA9z90ahgzQztzCXYblVO1CLf+B2RT9IOVYWkxvHj9pr1SbACoLNUV20li2veOYnYwZc9rhwKeKofxaPCLieQonF76+zPZsXaKA+tivyTg4barlG+k8z3k1qCT1xdmBPsJyWXDq7xpHbV3N5DcsVcm1DMP25X0SLFFQkRm/x7Z3A6Sttazwpc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private readonly RSACryptoServiceProvider _rsaCspPelvaNia;
        private readonly RSACryptoServiceProvider _rsaCspApp;

        #endregion Fields

        #region Constructors (2)

        /// <summary>
        /// Licence checking with no ApplicationPublickey
        /// </summary>
        public Licensing()
        {
            // create an RSA provider to encrypt licensing key
            _rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            _rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);
            // Without an application key only CheckLicenceSignatureOnly can succeed; CheckLicence
            // throws inside its try and returns false.
            _rsaCspApp = null;
        }

        /// <summary>
        /// Licence checking using the constructor
        /// </summary>
        /// <param name="appKeyString">The RSA Public Key</param>
        public Licensing(string appKeyString)
        {
            // create an RSA provider to encrypt licensing key
            _rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            _rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);
            _rsaCspApp = new RSACryptoServiceProvider(4096);
            _rsaCspApp.FromXmlString(appKeyString);
        }
        #endregion Constructors

        #region Methods (7)

        /// <summary>
        /// Licence checking with embeded Licence key
        /// </summary>
        /// <param name="licenceKey">RSA encrypted string</param>
        /// <param name="contentXml">output: a XMLDocument object with the valid licencing Data; otherwise an empty document</param>
        /// <returns>true if licence is valid; otherwise false</returns>
        public bool CheckLicence(string licenceKey, out XmlDocument contentXml)
        {
            bool isValid = false;
            contentXml = new XmlDocument();
            try
            {
                byte[] encriptedArray = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, string.Empty));
                byte[] contentArray = new byte[0];

                // First step: decrypt licence key
                int offset = 0;
                while (offset < encriptedArray.Length)
                {
                    byte[] partArray = Licensing.GetPartArray(encriptedArray, offset, 512);
                    // The decrypted blocks are joined in order to rebuild the XML text.
                    contentArray = contentArray.Concat(_rsaCspApp.Decrypt(partArray, false)).ToArray();
                    offset += 512;
                }

                // Each byte becomes one character, so only single-byte content comes through
                // unchanged.
                contentXml.LoadXml(Licensing.GetString(contentArray));

                // Second step: check signature
                XmlNode signatureNode = contentXml.SelectSingleNode("//Signatur");
                if (signatureNode != null)
                {
                    // read base64 encoded signature
                    byte[] signatur = Convert.FromBase64String(signatureNode.InnerText);

                    // remove signature from licence-file to hash licence-file contents
                    if (signatureNode.ParentNode != null)
                        signatureNode.ParentNode.RemoveChild(signatureNode);

                    // hash licence-file contents & check signature
                    if (contentXml.DocumentElement != null)
                    {
                        if (_rsaCspPelvaNia.VerifyData(Licensing.GetByteArray(contentXml.DocumentElement.OuterXml), new SHA1CryptoServiceProvider(),
                            signatur))
                            isValid = true;
                        else
                            contentXml = new XmlDocument();
                    }
                }
            }
            catch
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Licence checking with embeded Licence key
        /// </summary>
        /// <param name="licenceKey">RSA encrypted string</param>
        /// <param name="contentXml">output: a XMLDocument object with the valid licencing Data; otherwise an empty document</param>
        /// <returns>true if licence is valid; otherwise false</returns>
        public bool CheckLicenceSignatureOnly(string licenceKey, out XmlDocument contentXml)
        {
            bool isValid = false;
            contentXml = new XmlDocument();
            try
            {
                byte[] contentArray = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, string.Empty));
                StringBuilder sb = new StringBuilder();
                foreach (byte item in contentArray)
                    sb.Append((char)item);

                contentXml.LoadXml(sb.ToString());

                // Second step: check signature
                XmlNode signatureNode = contentXml.SelectSingleNode("//Signatur");
                if (signatureNode != null)
                {
                    // read base64 encoded signature
                    byte[] signatur = Convert.FromBase64String(signatureNode.InnerText);

                    // remove signature from licence-file to hash licence-file contents
                    if (signatureNode.ParentNode != null)
                        signatureNode.ParentNode.RemoveChild(signatureNode);

                    // hash licence-file contents & check signature
                    if (_rsaCspPelvaNia.VerifyData(Licensing.GetByteArray(contentXml.DocumentElement.OuterXml),
                        new SHA1CryptoServiceProvider(), signatur))
                        isValid = true;
                    else
                        contentXml = new XmlDocument();
                }
            }
            catch (Exception)
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Copies count bytes starting at start; throws if the source holds fewer, as with a
        /// licence whose length is not a multiple of 512.
        /// </summary>
        private static byte[] GetPartArray(byte[] inputArray, int start, int count)
        {
            byte[] retArray = new byte[count];
            for (int i = start; i < start + count; i++)
                retArray[i - start] = inputArray[i];

            return retArray;
        }

        private static string GetString(System.Collections.Generic.IEnumerable<byte> inputBytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte item in inputBytes)
                sb.Append(Convert.ToChar(item));

            return sb.ToString();
        }

        private static byte[] GetByteArray(string inputStr)
        {
            return GetByteArray(inputStr, 0, inputStr.Length);
        }

        /// <summary>
        /// Returns the UTF-8 bytes of the range, clipped to the string end; the buffer of two bytes
        /// per char is trimmed to the bytes actually written.
        /// </summary>
        private static byte[] GetByteArray(string inputStr, int start, int count)
        {
            if (start + count > inputStr.Length)
            {
                count = inputStr.Length - start;
            }
            byte[] tempArray = new byte[2 * count];
            int byteCount = Encoding.UTF8.GetBytes(inputStr, start, count, tempArray, 0);
            return Licensing.GetPartArray(tempArray, 0, byteCount);
        }

        #region Dispose

        /// <summary>
        /// Does nothing
        /// </summary>
        public void Dispose()
        {
        }

        #endregion Dispose

        #endregion Methods
    }
}
