/*
 * Turns a password string into a fixed-length scrambled string of printable characters.
 */
using System;
using System.Text;

namespace TalriVia
{
    public class NetSatisFAXtion
    {
        /// <summary>
        /// Empty input comes back unchanged and null throws at str.Length; other input yields 31
        /// characters, being cut to 30 and padded with NUL to 31 before UTF-8 encoding.
        /// </summary>
        public static string PasswordScramble(string str)
        {
            if (str != "")
            {
                string ret = "";

                byte c;
                byte j = (byte)119;

                if (str.Length > 30)
                {
                    str = str.Substring(0, 30);
                }

                for (int i = str.Length; i<31; ++i)
                {
                    str = str + "\0";
                }

                byte[] bytes = Encoding.UTF8.GetBytes(str);

                // Each of the first 31 bytes is XORed with a key starting at 119 and dropping by
                // 17 per step, wrapping as a byte; results outside 32 to 126 are folded back in,
                // so 'a' (97) XOR 119 gives 22, which becomes 54.
                for (int i = 0; i<31; ++i)
                {
                    c = (byte)(bytes[i] ^ j);                    
                    if ((c > 126) || (c < 32))
                    {
                        c = (byte)((c % 94) + 32);
                    }
                    if ((c == 47) || (c == 34) || (c == 39) || (c == 92) || (c == 123) || (c == 125) || (c == 124))
                    {
                        c = (byte)(c - 3);
                    }   
                    if ((c <= 31) && (c != 13) && (c != 10) && (c != 9))
                    {
                        c = (byte)(c + 0x2400);
                    }

                    ret += Convert.ToChar(c);
                    j = (byte)(j - 17);                    
                }
                return ret;

            }
            else
            {
                return str;
            }

        }
    }
}
