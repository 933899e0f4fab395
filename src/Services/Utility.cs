/*
 * Wraps the cryptography, serialization and name lookup used by the services layer. An RSA key
 * pair lives in one named machine-store container: CreateRSAKey opens or creates it and hands out
 * only the public half, EncryptRSA encrypts with such a public blob, DecryptRSA uses the stored
 * private key, and DeleteRSAKey removes the pair. The Rijndael methods make a random symmetric key
 * and encrypt with the IV prepended to the ciphertext, which DecryptShare splits off again. RSA
 * encryption and decryption, DecryptShare, both serialization helpers and the host lookup report
 * failure by returning null, so callers must check results.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Xml;

namespace LanriVio.Services
{
    /// <summary>
    /// 暗号化やシリアライズのヘルパクラス
    /// </summary>
    internal sealed class Utility
    {
        /// <summary>
        /// RSA秘密鍵情報
        /// </summary>
        /// <remarks>マシンキーストアに置く</remarks>
        private static CspParameters cspParameters;

        /// <summary>
        /// 初期化処理
        /// </summary>
        static Utility()
        {
            // The key pair's operations share these parameters, so CreateRSAKey, DeleteRSAKey and
            // DecryptRSA open the same named container in the machine key store rather than a
            // per-user store.
            cspParameters = new CspParameters();
            RSACryptoServiceProvider.UseMachineKeyStore = true;
            cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
            cspParameters.KeyContainerName = typeof(Utility).Namespace;
        }


        #region RSA暗号化

        /// <summary>
        /// RSA暗号化キーを生成する。
        /// </summary>
        /// <returns>キー</returns>
        public static byte[] CreateRSAKey()
        {
            using (var rsa = new RSACryptoServiceProvider(cspParameters))
            {
                // Opening the container creates a new key pair if it holds none and otherwise
                // reuses the stored one. Passing false exports only the public parameters, so the
                // private key never leaves the store.
                return rsa.ExportCspBlob(false);
            }
        }

        /// <summary>
        /// マシンキーストアからRSA暗号化キーを削除する。
        /// </summary>
        public static void DeleteRSAKey()
        {
            using (var rsa = new RSACryptoServiceProvider(cspParameters))
            {
                // Turning off persistence before Clear makes disposal delete the pair from the
                // container, so the next CreateRSAKey call produces a fresh key.
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
        }

        /// <summary>
        /// 指定したRSA公開キーで暗号化する。
        /// </summary>
        /// <param name="publicKey">公開鍵情報</param>
        /// <param name="data">暗号化データ</param>
        /// <returns>暗号化データ</returns>
        public static byte[] EncryptRSA(byte[] publicKey, byte[] data)
        {
            // A provider of its own, not the shared container: importing the peer's public key
            // there would replace the key pair that DecryptRSA needs when both run on one machine.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(publicKey);
                byte[] encryptedData;
                try
                {
                    // Passing true selects OAEP padding, which DecryptRSA must match. For a
                    // 1024-bit key, OAEP with SHA-1 leaves room for 128 - 42 = 86 bytes; longer
                    // data ends in the catch and a null result.
                    encryptedData = rsa.Encrypt(data, true);
                }
                catch (CryptographicException)
                {
                    return null;
                }

                return encryptedData;
            }
        }

        /// <summary>
        /// 暗号化されたデータをRSA秘密キーで復号する。
        /// </summary>
        /// <param name="encryptedData">暗号化データ</param>
        /// <returns>復号データ</returns>
        public static byte[] DecryptRSA(byte[] encryptedData)
        {
            using (var rsa = new RSACryptoServiceProvider(cspParameters))
            {
                byte[] data;
                try
                {
                    // Uses the private key in the shared container. Data encrypted for another
                    // key, or altered after encryption, fails here and yields null.
                    data = rsa.Decrypt(encryptedData, true);
                }
                catch (CryptographicException)
                {
                    return null;
                }
                return data;
            }
        }

        #endregion

        #region 共通暗号化

        /// <summary>
        /// 共通暗号化キーを生成する。
        /// </summary>
        /// <returns>キー</returns>
        public static byte[] CreateShareKey()
        {
            // RijndaelManaged defaults to a 256-bit key, so the result is 32 random bytes. Only
            // the key is returned because each encryption makes its own IV.
            var rijndael = new RijndaelManaged();
            rijndael.GenerateKey();
            return rijndael.Key;
        }

        /// <summary>
        /// 指定した共通暗号化キーで暗号化する。
        /// </summary>
        /// <param name="shareKey">暗号化キー</param>
        /// <param name="data">暗号化データ</param>
        /// <returns>暗号化データ</returns>
        public static byte[] EncryptShare(byte[] shareKey, byte[] data)
        {
            var rijndael = new RijndaelManaged();
            rijndael.Key = shareKey;
            // A fresh IV on every call means equal inputs give different outputs. With the default
            // 128-bit block, the IV is 16 bytes.
            rijndael.GenerateIV();
            byte[] encryptedData;

            using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
            {
                // The default CBC mode with PKCS7 padding rounds up to whole 16-byte blocks: 20
                // input bytes become 32 bytes of ciphertext, 48 bytes in all with the IV.
                encryptedData = encryptor.TransformFinalBlock(data, 0, data.Length);
            }

            // IVとEncryptedDataを結合
            return rijndael.IV.Concat(encryptedData).ToArray();
        }

        /// <summary>
        /// 暗号化されたデータを共通暗号化キーで復号する。
        /// </summary>
        /// <param name="shareKey">復号キー</param>
        /// <param name="encryptedData">暗号化データ</param>
        /// <returns>復号データ</returns>
        public static byte[] DecryptShare(byte[] shareKey, byte[] encryptedData)
        {
            var rijndael = new RijndaelManaged();
            rijndael.Key = shareKey;
            try
            {
                using (var stream = new MemoryStream())
                {
                    // Reading IV here yields a generated 16-byte value that is used only for its
                    // length; the first 16 input bytes then replace it. Input shorter than that,
                    // or null, throws an ArgumentException type and returns null.
                    stream.Write(encryptedData, 0, rijndael.IV.Length);
                    rijndael.IV = stream.ToArray();
                }
            }
            catch (System.ArgumentException)
            {
                return null;
            }

            byte[] data;
            using (var stream = new MemoryStream())
            {
                // Everything after the IV is the ciphertext, so a 48-byte input leaves 32 bytes to
                // decrypt.
                stream.Write(encryptedData, rijndael.IV.Length, encryptedData.Length - rijndael.IV.Length);
                data = stream.ToArray();
            }

            byte[] decData;
            try
            {
                using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
                {
                    // A wrong key usually breaks the PKCS7 padding check, and a ciphertext that is
                    // not a whole number of blocks is rejected. Both raise CryptographicException
                    // and give null.
                    decData = decryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
            return decData;
        }

        #endregion

        #region シリアライズ・デシリアライズ

        /// <summary>
        /// 指定したClassインスタンスをシリアライズする。
        /// </summary>
        /// <typeparam name="T">Class型</typeparam>
        /// <param name="instance">Classのインスタンス</param>
        /// <returns>byte配列</returns>
        public static byte[] ClassToByte<T>(T instance) where T : class
        {
            MemoryStream stream = new MemoryStream();

            var serializer = new DataContractSerializer(typeof(T));
            try
            {
                // Any exception from writing, such as a type the DataContractSerializer cannot
                // handle, is turned into a null result.
                serializer.WriteObject(stream, instance);
            }
            catch
            {
                return null;
            }

            return stream.ToArray();
        }

        /// <summary>
        /// 指定したByte配列をDeserializeする。
        /// </summary>
        /// <typeparam name="T">Class型</typeparam>
        /// <param name="bytesClass">byte配列</param>
        /// <returns>Classのインスタンス</returns>
        public static T ClassFromByte<T> (byte[] bytesClass) where T : class
        {
            var stream = new MemoryStream();
            stream.Write(bytesClass, 0, bytesClass.Length);
            // Write leaves the position at the end, and rewinding lets ReadObject see the data.
            stream.Position = 0;

            var serializer = new DataContractSerializer(typeof(T));
            try
            {
                // The serializer expects the root element that ClassToByte writes for the same T,
                // so both ends must agree on the type.
                return serializer.ReadObject(stream) as T;
            }
            catch (SerializationException)
            {
                return null;
            }
            catch (XmlException)
            {
                // Under Mono, malformed content throws these instead of a SerializationException.
                return null;
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        #endregion

        #region 汎用

        /// <summary>
        /// ホスト名からIPを取得する。
        /// </summary>
        /// <param name="host">ホスト名</param>
        /// <returns>IPまたはnull</returns>
        public static IPHostEntry HostToIPHostEntry(string host)
        {
            IPHostEntry entry = null;

            try
            {
                // Accepts a host name or an address string. Any failure, such as an unknown name,
                // is swallowed so the caller receives null.
                entry = Dns.GetHostEntry(host);
            }
            catch
            {
            }

            return entry;
        }

        #endregion
    }
}
