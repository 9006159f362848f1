/*
 * Encrypts captcha text to bytes and back with the default symmetric algorithm and a fixed UTF-8
 * key, so the text can travel in a request and be recovered by the image handler. The output is
 * the random IV followed by the ciphertext, and DecryptToString depends on exactly that layout.
 */
using System;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Text;
using System.Drawing.Text;
using Microsoft.SharePoint;

static class CaptchaCrypto
{
    static byte[] Key
    {
        get { return new UTF8Encoding().GetBytes("CAPTCHA_KEY_0001"); }
    }

    internal static byte[] EncryptToBytes(string plainText)
    {
        byte[] bytOrig = new UTF8Encoding().GetBytes(plainText);
        SymmetricAlgorithm alg = SymmetricAlgorithm.Create();
        alg.Key = Key;
        MemoryStream ms = new MemoryStream();

        alg.GenerateIV();
        // The IV is written first and unencrypted, so DecryptToString can read it back from the
        // front of the buffer.
        ms.Write(alg.IV, 0, alg.IV.Length);

        CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(),
            CryptoStreamMode.Write);
        cs.Write(bytOrig, 0, bytOrig.Length);
        cs.FlushFinalBlock();

        byte[] encBuf = ms.ToArray();

        return encBuf;
    }

    internal static string DecryptToString(byte[] encBuf)
    {
        SymmetricAlgorithm alg = SymmetricAlgorithm.Create();
        alg.Key = Key;
        MemoryStream ms = new MemoryStream();

        int iStart = 0;

        // The IV length comes from the default algorithm, which must match the one used to
        // encrypt. A buffer shorter than the IV makes Array.Copy throw.
        byte[] iv = new Byte[alg.IV.Length];
        Array.Copy(encBuf, iv, iv.Length);
        alg.IV = iv;

        iStart += alg.IV.Length;

        CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(),
            CryptoStreamMode.Write);
        cs.Write(encBuf, iStart, encBuf.Length - iStart);
        cs.FlushFinalBlock();

        return new UTF8Encoding().GetString(ms.ToArray());
    }
}
