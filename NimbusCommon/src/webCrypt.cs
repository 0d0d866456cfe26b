/*
 * Encodes strings for query parameters by XORing them with a repeating key, then applying Base64
 * to the ASCII bytes.
 */
using System;
using System.Text;

namespace NimbusCommon
{
    public static class webCrypt
    {

        public static string getWebKey(string input, string key)
        {
            return encode64(encrypt(input, key));
            
        }

        public static string encrypt(string input, string key)
        {
            string ret = "";

            // Each character is XORed with key[i mod key length], so with a 3-character key, index
            // 4 uses key[1]. An empty key throws DivideByZeroException, and empty input returns an
            // empty string.
            for (int i = 0; i < input.Length; i++)
            {
                int c = i % key.Length;
                int r = input[i] ^ key[c];
                ret += (char)r;
            }

            return ret; 
        }

        public static string decrypt(string input, string key)
        {
            return "";
        }

        public static string encode64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.ASCII.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            
            return returnValue;
        }
    }
}
