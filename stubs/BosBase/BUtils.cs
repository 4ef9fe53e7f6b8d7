// Stand-in for the platform library BosBase, which is not part of this project and can't be had here.
// TBTDecrypt stands for the platform's decryption of the passwords kept in EINVInfo and EINVSign; its cipher
// can't be had, so this stand-in reads the stored value as Base64 of UTF-8 text.
using System;
using System.Text;

namespace BosBase
{
    public static class BUtils
    {
        public static string TBTDecrypt(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
