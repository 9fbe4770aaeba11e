using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Text;

namespace Torvarix
{
    /// <summary>
    /// Checks licence keys against an embedded public RSA key. A second, app-specific key is
    /// optional and is needed only to decrypt encrypted licences.
    /// </summary>
    public class Licensing : IDisposable
    {
        private const string PelvaNiaPublicKey = @"<RSAKeyValue><Modulus>pbvn+PyJasvqhcjJfgPzHnA1ItZcjcYCu+qddIbadZSUdTs5wbUYMBStnXb6yqLhFTh06fhp6VPe4dsqSg7l0zoCqxy5/egUgHeM4cKYkeWeLXrG1axYyVN9Om00pUNZAOsRzKOKWuFBUxVBnF4TgaNB41AKVHC0QgeMdkQ/kaGgpIIEqkjXX0MtUXzFi7bTMrX4H3GNJfGgWfutYLSOmoAxAjJt8Syvac9OIWeKUO/AWrfL0ZQjHBo5/i9VxFl44Ssl/crJfTkk0aEdYoBMDEnw+UojUDtoJFCJZbhM8fKFIuTlMGLy+t/3R/e6f/p5dVUicAEm2Z3QBwJbMCIv34y2yBTpDwr5RsxlzMhGZXi88rwA/WOyFtlRJafYqbHs0fohgtiJgzgsdeOQ1hO/rupBfq8zezqQykyFQghPbK5dVGUjXOaSgtzrJKG4qtIi4IX01dwawgBtjqCM9TTlw2Ysq8ny63GOqT2h+mFNoLRG2fJGLCcWJYvA9z90ahgzQztzCXYblVO1CLf+B2RT9IOVYWkxvHj9pr1SbACoLNUV20li2veOYnYwZc9rhwKeKofxaPCLieQonF76+zPZsXaKA+tivyTg4barlG+k8z3k1qCT1xdmBPsJyWXDq7xpHbV3N5DcsVcm1DMP25X0SLFFQkRm/x7Z3A6Sttazwpc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private readonly RSACryptoServiceProvider _rsaCspPelvaNia = null;
		private readonly RSACryptoServiceProvider _rsaCspApp = null;

        public Licensing()
        {
            this._rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
            this._rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);
			// With no app key, CheckLicence always ends in the catch and returns false, so only
			// CheckLicenceSignatureOnly can succeed with this instance.
			this._rsaCspApp = null;
		}

		public Licensing(string appKeyString)
		{
			this._rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
			this._rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);

			this._rsaCspApp = new RSACryptoServiceProvider(4096);
			this._rsaCspApp.FromXmlString(appKeyString);
		}


		/// <summary>
		/// Returns true only if the decrypted XML, with its Signatur node removed, verifies against
		/// the embedded public key. On a failed verification contentXml is reset to an empty
		/// document.
		/// </summary>
		public bool CheckLicence(string licenceKey, out XmlDocument contentXml)
        {
            // Rückgabe ist, ob der KEy vom Torvarix-Privatkey gültig ist also signiert ist.

            bool keyIsValid = false;
            contentXml = new XmlDocument();

            try
            {
                // Lizenzschlüssel vom Base64-String ins Byte-Array bringen.
                byte[] temp1 = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, String.Empty));

				// Schlüssel enthält die verschlüsselte Xml_Datei im Byte-Format.
				byte[] xmlDateiByteArray = new byte[0];

				// Schlüssel wird stückchenweise verarbeitet. Die einzelnen Teile waren beim
				// Verschlüsseln alle maximal Params von 512 Bytes, die dann mit Base64 kodiert wurden.
				int position = 0; // Aktuelle Position in der Datei
				byte[] temp;
				// A 4096-bit key works on 512-byte blocks, so a 1024-byte key is decrypted as two
				// blocks and the results are concatenated in order.
				do
				{
					// Die nächsten 512 Bytes aus dem verschlüsselten Byte- Array auslesen.
					temp = GetPartArray(temp1, position, 512);

					// Die 512 Bytes entschlüsseln und an die Gesamt-Byteliste anhängen.
					xmlDateiByteArray = xmlDateiByteArray.Concat(_rsaCspApp.Decrypt(temp, false)).ToArray();

					// DEN nächten 512 Bytes abholen.
					position += 512;
				}
				while (position < temp1.Length);

				// Inhalt von XML-Byte-Array in den String umwandeln.
				contentXml.LoadXml(GetString(xmlDateiByteArray));

                // Signatur vom übergebenen Text trennen.
                XmlNode xmlNodeSignatur = contentXml.SelectSingleNode("//Signatur");
                // Without a Signatur node the result stays false, but contentXml still holds the
                // decrypted document.
                if (xmlNodeSignatur != null)
                {
                    // The signature is read before its node is removed, because it was computed
                    // over the document without that node.
                    byte[] hashValueReceivedArray = Convert.FromBase64String(xmlNodeSignatur.InnerText);

                    // XML Node Signatur vom Xml-Dokument trennen.
                    if (xmlNodeSignatur.ParentNode != null) xmlNodeSignatur.ParentNode.RemoveChild(xmlNodeSignatur);

                    // Hashwert der Endversion des XML-Dokuments (ohne Signatur) als Byte-Array erstellen.
                    if (contentXml.DocumentElement != null)
                        if (_rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml), new SHA1CryptoServiceProvider(), hashValueReceivedArray).Equals(true))
                            keyIsValid = true;
                        else
                            contentXml = new XmlDocument();
                }
            }
            catch 
            {
                // Any base64, decryption, XML or verification error counts as an invalid key.
                keyIsValid = false;
            }

            return keyIsValid;
        }

		/// <summary>
		/// Same check for a key that is just base64 of the plain signed XML, with no decryption
		/// step.
		/// </summary>
		public bool CheckLicenceSignatureOnly(string licenceKey, out XmlDocument contentXml)
		{
			// Rückgabe ist, ob der KEy vom Torvarix-Privatkey gültig ist also signiert ist.

			bool keyIsValid = false;
			contentXml = new XmlDocument();

			try
			{
				// Lizenzschlüssel vom Base64-String ins Byte-Array bringen.
				byte[] temp1 = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, String.Empty));

				StringBuilder sb = new StringBuilder();
				foreach (byte b in temp1)
					sb.Append((char)b);

				contentXml.LoadXml(sb.ToString());

				// Signatur vom übergebenen Text trennen.
				XmlNode xmlNodeSignatur = contentXml.SelectSingleNode("//Signatur");
				if (xmlNodeSignatur != null)
				{
					byte[] hashValueReceivedArray = Convert.FromBase64String(xmlNodeSignatur.InnerText);

					// XML Node Signatur vom Xml-Dokument trennen.
					if (xmlNodeSignatur.ParentNode != null) xmlNodeSignatur.ParentNode.RemoveChild(xmlNodeSignatur);

					// Hashwert der Endversion des XML-Dokuments (ohne Signatur) als Byte-Array erstellen.
					if (_rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml), new SHA1CryptoServiceProvider(), hashValueReceivedArray).Equals(true))
						keyIsValid = true;
					else
						contentXml = new XmlDocument();
				}
			}
			catch (Exception)
			{
				keyIsValid = false;
			}

			return keyIsValid;
		}

        /// <summary>
        /// Copies exactly count bytes starting at start, and throws if fewer remain in inputArray.
        /// </summary>
        private static byte[] GetPartArray(byte[] inputArray, int start, int count)
        {
            // Liefert TeilBytearrays eines Byte-Arrays zurück.

            byte[] partArray = new byte[count];

            for (int i = start; i < start + count; i++)
                partArray[i - start] = inputArray[i];

            return partArray;
        }

		/// <summary>
		/// Maps each byte to the char with the same code (0 to 255), so multi-byte UTF-8 sequences
		/// are not joined.
		/// </summary>
		private static string GetString(IEnumerable<byte> inputBytes)
		{
			// Wandelt ein Byte-Array zeichenweise in einen String
			StringBuilder sb = new StringBuilder();

			foreach (byte each in inputBytes)
				sb.Append(Convert.ToChar(each));

			return sb.ToString();
		}

		private static byte[] GetByteArray(string inputStr)
        {
            // Kürzt GetByteArray für den gesamten String.
            return GetByteArray(inputStr, 0, inputStr.Length);
        }

        private static byte[] GetByteArray(string inputStr, int start, int count)
        {
            // Wandelt einen (Teil)-String in ein Byte-Array um.
            if (start + count > inputStr.Length) count = inputStr.Length - start;
            // UTF-8 needs at most 3 bytes per UTF-16 char, so 10 chars fit in 30 bytes.
            byte[] byteArray = new byte[3 * count];
            int byteCount = Encoding.UTF8.GetBytes(inputStr, start, count, byteArray, 0);
            // Trims the buffer to the bytes actually written.
            return GetPartArray(byteArray, 0, byteCount);
        }

        public void Dispose()
        {
            // Dispose-Section bleibt in der Datei erhalten, damit wegen Kompatibilität nicht geändert werden muss.
        }

    }
}
