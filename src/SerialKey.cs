namespace UVOutliner
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// A key is a payload, a '-', and the base64 RSA signature (SHA256) of the payload's UTF-8
    /// bytes. Only the public half of the key pair is held here.
    /// </summary>
    public static class SerialKey
    {
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>0v/bUn8XyDTdApsjUsH56VNN5gXGx8J9l5yazAmyakpW6OTg6p4n953EfKh5f6wttX3ZzwT7ertuPlW+RjWqRRzM2QVIkoXGF2WnqHuyofqnoSjBo2ugiKbfxH65Nu6XQauy+gwvwvrpQpT0QdPggLkN+Tz72dsk+bSD1xHZSVTT7UFnrvMhUp34sLrRmnlWSQBoH+9TF5NdTrsVE0JHfLmxTu48onwvBDR7IOXGQ5hshJmIdGcxC5Vr3TW9Ey5w5IwikBFlCdFjOUy1ILLerp8av+YMTJFLeqyBaUbrgQkCQPbRRk1V6NfgEkI0rjpw0iT3L9cl97YTCBZEWM/LnQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The payload is the text before the last '-'. A missing or malformed key gives false.
        /// </summary>
        public static bool VerifyKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            int dash = key.LastIndexOf('-');
            if (dash < 0)
            {
                return false;
            }
            try
            {
                byte[] payload = Encoding.UTF8.GetBytes(key.Substring(0, dash));
                byte[] signature = Convert.FromBase64String(key.Substring(dash + 1));
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    return rsa.VerifyData(payload, "SHA256", signature);
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
