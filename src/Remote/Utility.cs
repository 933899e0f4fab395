/*
 * Static helpers shared by the remote code: XML and binary serialization to and from a
 * MemoryStream, byte-array comparison and search, and a host lookup that returns null instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace LanriVio.Remote
{
	/// <summary>
	/// 共通部分の処理をまとめたアプリケーション共通のユーティリティ
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// Xmlへシリアライズした情報を返す
		/// </summary>
		/// <typeparam name="T">クラスのタイプ</typeparam>
		/// <param name="parameter">クラスのオブジェクト</param>
		/// <returns>シリアライズされたストリーム</returns>
		public static MemoryStream ClassToXmlMemoryStream<T>(T parameter)
		{
			// The caller owns the returned stream; after Serialize its position is at the end, so
			// read it with ToArray or rewind it first.
			MemoryStream memoryStream = new MemoryStream();
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			serializer.Serialize(memoryStream, parameter);
			return memoryStream;
		}

		/// <summary>
		/// Xmlから受け取った値でクラスを作成する
		/// </summary>
		/// <typeparam name="T">クラスのタイプ</typeparam>
		/// <param name="memoryStream">シリアライズされたストリーム</param>
		/// <param name="offset">シリアライズされたデータからの、最初の有効ビットの位置の前にある位置番号</param>
		/// <returns>クラスのオブジェクト</returns>
		public static T ClassFromXmlMemoryStream<T>(MemoryStream memoryStream, int offset)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			// Deserialization starts at offset, so a caller can skip a prefix that sits in front
			// of the XML in the same buffer.
			memoryStream.Position = offset;
			T parameter = (T)serializer.Deserialize(memoryStream);
			return parameter;
		}

		/// <summary>
		/// バイナリへシリアライズした情報を返す
		/// </summary>
		/// <typeparam name="T">クラスのタイプ</typeparam>
		/// <param name="parameter">クラスのオブジェクト</param>
		/// <returns>シリアライズされたストリーム</returns>
		public static MemoryStream ClassToBinaryMemoryStream<T>(T parameter)
		{
			MemoryStream memoryStream = new MemoryStream();
			BinaryFormatter formatter = new BinaryFormatter();
			formatter.Serialize(memoryStream, parameter);
			return memoryStream;
		}

		/// <summary>
		/// バイナリから受け取った値でクラスを作成する
		/// </summary>
		/// <typeparam name="T">クラスのタイプ</typeparam>
		/// <param name="memoryStream">シリアライズされたストリーム</param>
		/// <param name="offset">シリアライズされたデータからの、最初の有効ビットの位置の前にある位置番号</param>
		/// <returns>クラスのオブジェクト</returns>
		public static T ClassFromBainaryMemoryStream<T>(MemoryStream memoryStream, int offset)
		{
			BinaryFormatter formatter = new BinaryFormatter();
			// The binder accepts only the full name of T and throws SerializationException for any
			// other type name in the stream.
			formatter.Binder = new TypeBinder(typeof(T));
			memoryStream.Position = offset;
			T parameter = (T)formatter.Deserialize(memoryStream);
			return parameter;
		}

		/// <summary>
		/// 2つのバイト配列が同じかを判定する
		/// </summary>
		/// <param name="a">バイト配列</param>
		/// <param name="b">バイト配列</param>
		/// <returns>true:一致 false:不一致</returns>
		public static bool BinaryEquals(byte[] a, byte[] b)
		{
			// Different lengths return false before any byte is compared: {1,2} and {1,2,3} give
			// false, while {1,2} and {1,2} give true.
			if (a.Length != b.Length)
			{
				return false;
			}

			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// バイト配列の検索
		/// </summary>
		/// <param name="buffer">検索するバイト配列</param>
		/// <param name="offset">検索する開始位置</param>
		/// <param name="search">検索するバイト配列</param>
		/// <returns>バイト配列が発見された位置</returns>
		public static int FindFirstIndex(byte[] buffer, int offset, byte[] search)
		{
			// Negative offsets are clamped to 0. Example: buffer {5,0,0,7,0,0}, search {0,0},
			// offset 2: index 2 fails at the 7, index 4 matches, so 4 is returned.
			if (offset < 0)
			{
				offset = 0;
			}

			var bufferMax = offset + search.Length;

			// -1 when the buffer is too short to hold search from offset onward.
			if (buffer.Length < bufferMax)
			{
				return -1;
			}

			for (int i = offset; i <= buffer.Length - search.Length; i++)
			{
				if (buffer[i] == search[0])
				{
					int index = 1;
					for (; index < search.Length; index++)
					{
						if (buffer[i + index] != search[index])
						{
							break;
						}
					}

					if (index == search.Length)
					{
						return i;
					}
				}
			}

			return -1;
		}
		public static IPHostEntry HostNameToIPHostEntry(string hostName)
        {
			IPHostEntry ipHostEntry = null;

			try
			{
				// Any exception becomes null; BouyomiChan and SocketClient both treat null as a
				// failed lookup.
				ipHostEntry = Dns.GetHostEntry(hostName);
			}
			catch
			{

			}

			return ipHostEntry;
		}

		/// <summary>
		/// バイナリから作成するクラスを受け取るタイプだけに限る
		/// </summary>
		private sealed class TypeBinder : SerializationBinder
		{
			private readonly Type type;

			public TypeBinder(Type type)
			{
				this.type = type;
			}

			/// <summary>
			/// Called for type names read from the stream; only the full type name is compared and
			/// the assembly name is not checked.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName != this.type.FullName)
				{
					throw new SerializationException(typeName + " は " + this.type.FullName + " ではありません");
				}

				return this.type;
			}
		}
    }
}
