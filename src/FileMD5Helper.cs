/*
 * Computes the MD5 digest of a whole file, read fully into memory, as uppercase hexadecimal text,
 * and declares serializable records pairing names, paths and tokens with error codes. A missing
 * file gives an empty string instead of a digest.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SysaVo
{
    public class FileMD5Helper
    {
         /// <summary>
         /// Returns string.Empty rather than throwing when the path does not exist, so callers must
         /// treat an empty result as "no file".
         /// </summary>
         public static string GenerateFileMD5Upper(string filePath)
        {
            // 如果文件不存在，返回空
            if (!File.Exists(filePath))
                return string.Empty;

            // 读出文件字节数组
            byte[] fileBytesArr = File.ReadAllBytes(filePath);
            if (fileBytesArr == null)
                return string.Empty;

            // 计算结果数组
            byte[] hashBytes;
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                hashBytes = md5.ComputeHash(fileBytesArr);

            // 返回时，使用大写
            return byteArrayToString(hashBytes);
        }

        private static string byteArrayToString(byte[] arrInput)
        {
            StringBuilder sb = new StringBuilder(arrInput.Length);
            for (int i = 0; i < arrInput.Length; i++)
            {
                // Format "X2" writes each byte as two uppercase hex digits, for example 10 becomes
                // "0A", so the 16-byte MD5 digest yields 32 characters.
                sb.Append(arrInput[i].ToString("X2"));
            }
            return sb.ToString();
        }

    }

	[Serializable]
	public class Md5Info
	{
		public string name;

		public string md5;

		public string token;
	}

	[Serializable]
	public class Md5Ret
	{
		public Md5Info[] result;

		public string errorCode = "-1";

		public string id = "-1";
	}

	[Serializable]
	public class TokenInfo
	{
		public string token;
	}

	[Serializable]
	public class TokenRet
	{
		public TokenInfo[] result;

		public string errorCode = "0";
	}

	[Serializable]
	public class UrlInfo
	{
		public string filename;

		public string path;

		public string token;
	}

	[Serializable]
	public class UrlRet
	{
		public UrlInfo[] result;

		public string errorCode = "-1";

		public string id = "-1";
	}
}
