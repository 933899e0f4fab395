/*
 * Serializable, read-only pair of byte arrays: an encrypted share key and the client name in
 * encrypted form. The class does no cryptography itself and only stores the arrays given to its
 * constructor.
 */
using System;

namespace LanriVio.Services
{
	/// <summary>
	/// 共有鍵を通知するためのデータ。送信はRSAで暗号化されている
	/// </summary>
	[Serializable]
	internal sealed class ClientShareKey
	{
		/// <summary>
		/// 共有鍵データのコンストラクタ
		/// </summary>
		/// <param name="encryptedShareKey">RSA暗号化された共有データ</param>
		/// <param name="encryptedName">クライアントの名前</param>
		public ClientShareKey(byte[] encryptedShareKey, byte[] encryptedName)
		{
			this.EncryptedShareKey = encryptedShareKey;
			this.EncryptedName = encryptedName;
		}

		/// <summary>
		/// RijndaelManaged共有キーと共有IVを暗号化したデータ
		/// </summary>
		public byte[] EncryptedShareKey
		{
			get;
			private set;
		}

		/// <summary>
		/// クライアントの名前を暗号化したデータ
		/// </summary>
		public byte[] EncryptedName
		{
			get;
			private set;
		}
	}
}
