/*
 * Builds a credential shaped version:appId:nonce:expiry:signature, where the signature is an
 * HMAC-SHA256 over appId, userId, nonce and expiry, keyed with the app secret and Base64-encoded;
 * each call draws a fresh nonce and expiry.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace test_kasrsdk
{
    class Token
    {
        private const int MAX_RANDOM_NUMBER = 99999999;
        private string m_appId;
        private string m_appSecret;
        private string m_version = "1";

        public Token(string appId, string appSecret)
        {
            m_appId = appId;
            m_appSecret = appSecret;
        }

        public string getToken(int expire = 7200, string userId = "")
        {
            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // The nonce ranges from 0 to 99999998 and has no padding; a raw value of 100000000
            // gives "1".
            string nonce = (BitConverter.ToUInt32(randomBytes, 0) % (uint)MAX_RANDOM_NUMBER).ToString();
            DateTime dateTime = DateTime.Now.ToUniversalTime();
            // Unix seconds plus expire: with the default 7200, a token made at 1700000000 expires
            // at 1700007200.
            long timestamp = (dateTime.Ticks - DateTime.Parse("1970-01-01").Ticks) / 10000000 + expire;
            // userId is signed but left out of the returned string; the default empty value adds
            // nothing.
            string sign_Origin = m_appId + userId + nonce + timestamp.ToString();
            ASCIIEncoding myEncoder = new ASCIIEncoding();
            byte[] key = myEncoder.GetBytes(m_appSecret);
            byte[] content = myEncoder.GetBytes(sign_Origin);
            using (HMACSHA256 hmac256 = new HMACSHA256(key))
            {
                byte[] hmac = hmac256.ComputeHash(content);
                return m_version + ":" + m_appId + ":" + nonce + ":" + timestamp.ToString() + ":" + Convert.ToBase64String(hmac);
            }
        }
    }
}
