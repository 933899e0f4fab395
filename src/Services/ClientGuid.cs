/*
 * Serializable holder for two byte arrays, an encrypted share key and an encrypted Guid. It does
 * no cryptography itself and only keeps the arrays given to the constructor; being internal and
 * sealed, it is built only inside this assembly.
 */
using System;

namespace LanriVio.Services
{
	/// <summary>
	/// ClientにGuidを通知するためのデータ。送信はRijndaelで暗号化されている
	/// </summary>
	[Serializable]
	internal sealed class ClientGuid
	{
		/// <summary>
		/// ClientにGuidを通知するためのデータのコンストラクタ
		/// </summary>
		/// <param name="encryptedShareKey">RijndaelManaged共有キーと共有IVを暗号化したデータ</param>
		/// <param name="encryptedGuid">Guidを暗号化したデータ</param>
		public ClientGuid(byte[] encryptedShareKey, byte[] encryptedGuid)
		{
			this.EncryptedShareKey = encryptedShareKey;
			this.EncryptedGuid = encryptedGuid;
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
		/// Guidを暗号化したデータ
		/// </summary>
		public byte[] EncryptedGuid
		{
			get;
			private set;
		}
	}
}
