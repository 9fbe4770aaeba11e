/*
 * Checks licence strings. The constructor that takes a key loads a second RSA key, which
 * CheckLicence uses to decrypt the licence in 512-byte blocks. Both checks verify an SHA-1
 * signature, taken from a Signatur element, against the built-in public key.
 * CheckLicenceSignatureOnly skips decryption and reads the licence bytes as the XML itself.
 * Helpers copy byte ranges and convert between strings and bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Torvarix
{
    public class Licensing : IDisposable
    {
        private const string PelvaNiaPublicKey = "<RSAKeyValue><Modulus>pbvn+PyJasvqhcjJfgPzHnA1ItZcjcYCu+qddIbadZSUdTs5wbUYMBStnXb6yqLhFTh06fhp6VPe4dsqSg7l0zoCqxy5/egUgHeM4cKYkeWeLXrG1axYyVN9Om00pUNZAOsRzKOKWuFBUxVBnF4TgaNB41AKVHC0QgeMdkQ/kaGgpIIEqkjXX0MtUXzFi7bTMrX4H3GNJfGgWfutYLSOmoAxAjJt8Syvac9OIWeKUO/AWrfL0ZQjHBo5/i9VxFl44Ssl/crJfTkk0aEdYoBMDEnw+UojUDtoJFCJZbhM8fKFIuTlMGLy+t/3R/e6f/p5dVUicAEm2Z3QBwJbMCIv34y2yBTpDwr5RsxlzMhGZXi88rwA/WOyFtlRJafYqbHs0fohgtiJgzgsdeOQ1hO/rupBfq8zezqQykyFQghPbK5dVGUjXOaSgtzrJKG4qtIi4IX01dwawgBtjqCM9TTlw2Ysq8ny63GOqT2h+mFNoLRG2fJGLCcWJYvA9z90ahgzQztzCXYblVO1CLf+B2RT9IOVYWkxvHj9pr1SbACoLNUV20li2veOYnYwZc9rhwKeKofxaPCLieQonF76+zPZsXaKA+tivyTg4barlG+k8z3k1qCT1xdmBPsJyWXDq7xpHbV3N5DcsVcm1DMP25X0SLFFQkRm/x7Z3A6Sttazwpc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Holds only the fixed public key from the constant and is used just for VerifyData in
        /// both checks.
        /// </summary>
        private readonly RSACryptoServiceProvider _rsaCspPelvaNia;
        /// <summary>
        /// Stays null with the parameterless constructor, and CheckLicence then throws inside its
        /// try and returns false. Decrypt needs the key XML to include private parameters.
        /// </summary>
        private readonly RSACryptoServiceProvider _rsaCspApp;

        public Licensing()
        {
            this._rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            this._rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);
            this._rsaCspApp = null;
        }

        public Licensing(string appKeyString)
        {
            this._rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            this._rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);
            this._rsaCspApp = new RSACryptoServiceProvider(4096);
            this._rsaCspApp.FromXmlString(appKeyString);
        }

        public bool CheckLicence(string licenceKey, out XmlDocument contentXml)
        {
            bool returnVal = false;
            contentXml = new XmlDocument();
            try
            {
                byte[] licenceBytes = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, string.Empty));
                byte[] contentBytes = new byte[0];
                int index = 0;
                do
                {
                    // 512 bytes is one block for a 4096-bit key; blocks are decrypted with PKCS#1
                    // v1.5 padding and appended in order, e.g. 1024 bytes gives blocks at 0 and
                    // 512. A length that is not a multiple of 512 makes GetPartArray read past the
                    // end, which is caught and returns false.
                    byte[] bytePart = GetPartArray(licenceBytes, index, 512);
                    contentBytes = contentBytes.Concat(this._rsaCspApp.Decrypt(bytePart, false)).ToArray();
                    index += 512;
                } while (index < licenceBytes.Length);

                contentXml.LoadXml(GetString(contentBytes));
                // Signatur auslesen
                XmlNode xnSignature = contentXml.SelectSingleNode("//Signatur");
                // Without a Signatur node the method returns false, but contentXml still holds the
                // decrypted document.
                if (xnSignature != null)
                {
                    // Signatur wieder im Raw-Binary-Format vorhalten
                    byte[] signature = Convert.FromBase64String(xnSignature.InnerText);
                    // Signatur entfernen
                    if (xnSignature.ParentNode != null) xnSignature.ParentNode.RemoveChild(xnSignature);
                    // The signature covers the root element's OuterXml with the Signatur node
                    // removed, encoded as UTF-8; on a mismatch contentXml is replaced by an empty
                    // document.
                    if (contentXml.DocumentElement != null)
                        if (this._rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml), new SHA1CryptoServiceProvider(), signature))
                            returnVal = true;
                        else contentXml = new XmlDocument();
                }
            }
            catch
            { returnVal = false; }
            return returnVal;
        }

        public bool CheckLicenceSignatureOnly(string licenceKey, out XmlDocument contentXml)
        {
            bool returnVal = false;
            contentXml = new XmlDocument();
            try
            {
                byte[] licenceBytes = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, string.Empty));
                StringBuilder sb = new StringBuilder();
                // Here the licence is not encrypted: each decoded byte is taken directly as one
                // char, so this check works with either constructor.
                foreach (byte b in licenceBytes) { sb.Append((char)b); }
                contentXml.LoadXml(sb.ToString());
                // Signatur auslesen
                XmlNode xnSignature = contentXml.SelectSingleNode("//Signatur");
                if (xnSignature != null)
                {
                    // Signatur wieder im Raw-Binary-Format vorhalten
                    byte[] signature = Convert.FromBase64String(xnSignature.InnerText);
                    // Signatur entfernen
                    if (xnSignature.ParentNode != null) xnSignature.ParentNode.RemoveChild(xnSignature);
                    if (this._rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml), new SHA1CryptoServiceProvider(), signature))
                        returnVal = true;
                    else
                        contentXml = new XmlDocument();
                }
            }
            catch (Exception)
            { returnVal = false; }
            return returnVal;
        }

        private static byte[] GetPartArray(byte[] inputArray, int start, int count)
        {
            byte[] returnArray = new byte[count];
            // Needs start + count to stay within inputArray; otherwise the index throws.
            for (int i = start; i < start + count; i++)
                returnArray[i - start] = inputArray[i];
            return returnArray;
        }

        private static string GetString(IEnumerable<byte> inputBytes)
        {
            StringBuilder sb = new StringBuilder();
            // Convert.ToChar maps each byte 0-255 to the char with the same code, so bytes above
            // 0x7F later become two UTF-8 bytes in GetByteArray.
            foreach (byte inputByte in inputBytes)
                sb.Append(Convert.ToChar(inputByte));
            return sb.ToString();
        }

        private static byte[] GetByteArray(string inputStr)
        {
            return GetByteArray(inputStr, 0, inputStr.Length);
        }

        private static byte[] GetByteArray(string inputStr, int start, int count)
        {
            if (start + count > inputStr.Length) count = inputStr.Length - start;
            // The buffer allows two bytes per char and is trimmed to the bytes actually written;
            // e.g. "aä" gives a 4-byte buffer, 3 bytes written, 3 returned.
            byte[] tempResult = new byte[2 * count];
            int numberBytes = Encoding.UTF8.GetBytes(inputStr, start, count, tempResult, 0);
            return GetPartArray(tempResult, 0, numberBytes);
        }

        public void Dispose()
        { }
    }
}
