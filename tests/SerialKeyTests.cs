/*
 * Checks that VerifyKey rejects null and empty keys, a key with no dash, a signature that is not
 * base64 and signatures that fail verification.
 */
namespace OutlinerTests
{
    using System;
    using UVOutliner;
    using Xunit;

    public class SerialKeyTests
    {
        [Fact]
        public void RefusesKeysThatDoNotVerify()
        {
            byte[] randomSignature = new byte[256];
            new Random().NextBytes(randomSignature);
            // The payload keys contain two dashes and the last one splits them, so their payload
            // is "made-up payload" and the rest is read as the signature.
            string[] keys =
            {
                null,
                "",
                "no dash here",
                "made-up payload-not base64!",
                "made-up payload-" + Convert.ToBase64String(randomSignature),
                "made-up payload-" + Convert.ToBase64String(new byte[] { 1, 2, 3 }),
            };

            foreach (string key in keys)
            {
                Assert.False(SerialKey.VerifyKey(key), key);
            }
        }
    }
}
