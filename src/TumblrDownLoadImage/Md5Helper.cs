/*
 * Returns the MD5 digest of a string as 32 uppercase hex digits. The bytes hashed depend on the
 * platform's default text encoding.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace TumblrDownLoadImage
{
    public  class Md5Helper
    {
        public static string MD5(string strPwd)
        {
            MD5 md5Hash  = new MD5CryptoServiceProvider ();
            byte[] temp = System.Text.Encoding.Default.GetBytes(strPwd);
            byte[] t = md5Hash.ComputeHash(temp);
             
            md5Hash.Clear(); 
            string strRet = ""; 
            for(int i = 0; i < t.Length;i++)  
            { 
                // PadLeft keeps two digits per byte, so 0x0A becomes "0a", not "a".
                strRet= strRet + t[i].ToString("x").PadLeft(2,'0'); 
            } 
            return strRet.ToUpper(); 
        }

    }
   
}
