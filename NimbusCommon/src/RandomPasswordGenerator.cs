using System;
using System.Security.Cryptography;

namespace NimbusCommon
{
    class RandomPasswordGenerator
    {
        /// <summary>
        /// Rejection sampling: values at or above the largest multiple of max are redrawn so the
        /// modulo leaves no bias. For max 10, limit is 4294967290, so the top six values get
        /// redrawn.
        /// </summary>
        private static int Next(RandomNumberGenerator random, int max)
        {
            byte[] buffer = new byte[4];
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)max);
            uint value;
            do
            {
                random.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % (uint)max);
        }

        private static String RandomString()
        {
            String lower = "abcdefghijklmnopqrstuvwxyz";
            String upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            String number = "1234567890";
            String any = lower + upper + number;
            using (var random = new RNGCryptoServiceProvider())
            {
                // A fixed ten-character layout with literal symbols at set positions, so each output
                // has upper, lower, digit and symbol characters, then ten more drawn from all
                // letters and digits: the symbols stay those that the share's command lines and
                // mount options take as they are.
                String pw = new string(new char[] 
                { 
                    upper[Next(random, upper.Length)], 
                    upper[Next(random, upper.Length)],
                    number[Next(random, number.Length)],
                    '@',
                    upper[Next(random, upper.Length)],
                    '.',
                    lower[Next(random, lower.Length)],
                    number[Next(random, number.Length)],
                    ']',
                    lower[Next(random, lower.Length)]
                });
                for (int i = 0; i < 10; i++)
                {
                    pw += any[Next(random, any.Length)];
                }
                return pw;
            }
        }
        public static String NewRandomPassword()
        {
            return RandomString();
        }
    }
}
