/*
 * Defines one message on the wire: a 48-byte header followed by an optional body, with helpers
 * that read and write typed values and length-prefixed UTF-8 strings in the body. Before sending,
 * StoreData must run before StoreHead, because StoreData computes crcdata and StoreHead writes it
 * into the header. On receive, ParseHead checks the header and sizes the body buffer, and
 * ParseData then decrypts the body and checks it. With a transform set, each part is AES-encrypted
 * in place. Body buffers are always padded by GetPacketDataSize so the encrypted output fits in
 * the same array.
 */
using System.Text;
using System.Threading;
using System;
using System.Security.Cryptography;
using System.IO;

namespace CommunicateTool
{
    /// <summary>
    /// 通讯数据包
    /// </summary>
    public class CommPacket
    {
        /// <summary>
        /// 通讯消息包头长度
        /// </summary>
        public const uint PACKET_HEAD_SIZE = 48;
        /// <summary>
        /// 接收数据包允许的最大数据长度，包头中更大的长度视为校验失败
        /// </summary>
        public const uint MAX_DATA_SIZE = 0x4000000;

        /// <summary>
        /// 生成会话序列号
        /// </summary>
        public static ulong GenerateId()
        {
            // Interlocked makes ids unique across threads. The first id handed out is 1, so 0 is
            // never generated and stays free to mean "auto" in the constructors.
            return (ulong)Interlocked.Increment(ref current_id);
        }

        #region 协议类型
        /// <summary>
        /// 心跳包
        /// </summary>
        public const ushort COMMAND_HEARTBEAT = 0x0000;
        /// <summary>
        /// 登录
        /// </summary>
        public const ushort COMMAND_LOGIN = 1;
        /// <summary>
        /// 登出
        /// </summary>
        public const ushort COMMAND_LOGOUT = 2;
        #endregion

        /// <summary>
        /// 会话序列号
        /// </summary>
        public ulong id;
        /// <summary>
        /// 数据长度
        /// </summary>
        public uint size;
        /// <summary>
        /// 数据CRC校验
        /// </summary>
        public uint crcdata;
        /// <summary>
        /// 消息头CRC校验
        /// </summary>
        public uint crchead;
        /// <summary>
        /// 协议命令类型
        /// </summary>
        public ushort command;
        /// <summary>
        /// 相应结果
        /// </summary>
        public ushort result;
        /// <summary>
        /// 数据
        /// </summary>
        public byte[] data;

        /// <summary>
        /// 无参构造函数，通常用于数据包解析
        /// </summary>
        public CommPacket() { }
        /// <summary>
        /// 构造通讯数据包
        /// </summary>
        /// <param name="id">通讯数据包会话序列号，0为自动生成</param>
        /// <param name="command">协议命令类型</param>
        public CommPacket(ulong id, ushort command) : this(id, command, 0, 0, null) { }
        /// <summary>
        /// 构造通讯数据包
        /// </summary>
        /// <param name="id">通讯数据包会话序列号，0为自动生成</param>
        /// <param name="command">协议命令类型</param>
        /// <param name="result">相应结果</param>
        public CommPacket(ulong id, ushort command, ushort result) : this(id, command, result, 0, null) { }
        /// <summary>
        /// 构造通讯数据包
        /// </summary>
        /// <param name="id">通讯数据包会话序列号，0为自动生成</param>
        /// <param name="command">协议命令类型</param>
        /// <param name="result">相应结果</param>
        /// <param name="size">数据长度</param>
        public CommPacket(ulong id, ushort command, ushort result, uint size) : this(id, command, result, size, null) { }
        /// <summary>
        /// 构造通讯数据包
        /// </summary>
        /// <param name="id">通讯数据包会话序列号，0为自动生成</param>
        /// <param name="command">协议命令类型</param>
        /// <param name="result">相应结果</param>
        /// <param name="size">数据长度</param>
        /// <param name="data">数据</param>
        public CommPacket(ulong id, ushort command, ushort result, uint size, byte[] data)
        {
            // A size without a buffer gets a padded buffer. A caller-supplied buffer is used as
            // given and should already be GetPacketDataSize(size) long if the packet is to be
            // encrypted.
            if (size > 0 && data == null)
                data = new byte[GetPacketDataSize(size)];

            this.id = id == 0 ? GenerateId() : id;
            this.command = command;
            this.result = result;
            this.size = size;
            this.data = data;
        }

        /// <summary>
        /// 在包中分配数据空间
        /// </summary>
        /// <param name="size">要分配的数据空间大小</param>
        public CommPacket CreateData(uint size)
        {
            this.size = size;
            // Replaces any existing body; size 0 leaves no body, so no body is sent. It returns
            // this so calls can be chained.
            data = size == 0 ? null : new byte[GetPacketDataSize(size)];
            return this;
        }

        /// <summary>
        /// 获取short值
        /// </summary>
        public short GetInt16(int index)
        {
            // The typed getters and setters use BitConverter's byte order at a raw byte offset
            // into data, and they do no bounds check beyond the array's own.
            return BitConverter.ToInt16(data, index);
        }

        /// <summary>
        /// 获取ushort值
        /// </summary>
        public ushort GetUInt16(int index)
        {
            return BitConverter.ToUInt16(data, index);
        }

        /// <summary>
        /// 获取int值
        /// </summary>
        public int GetInt32(int index)
        {
            return BitConverter.ToInt32(data, index);
        }

        /// <summary>
        /// 获取uint值
        /// </summary>
        public uint GetUInt32(int index)
        {
            return BitConverter.ToUInt32(data, index);
        }

        /// <summary>
        /// 获取long值
        /// </summary>
        public long GetInt64(int index)
        {
            return BitConverter.ToInt64(data, index);
        }

        /// <summary>
        /// 获取ulong值
        /// </summary>
        public ulong GetUInt64(int index)
        {
            return BitConverter.ToUInt64(data, index);
        }

        /// <summary>
        /// 获取float值
        /// </summary>
        public float GetFloat(int index)
        {
            return BitConverter.ToSingle(data, index);
        }

        /// <summary>
        /// 获取double值
        /// </summary>
        public double GetDouble(int index)
        {
            return BitConverter.ToDouble(data, index);
        }

        /// <summary>
        /// 获取string值
        /// </summary>
        /// <param name="index">字符串索引位置</param>
        public string GetString(int index)
        {
            // Reads from index up to the logical size, not to the end of the padded buffer.
            return Encoding.UTF8.GetString(data, index, (int)size - index);
        }

        /// <summary>
        /// 获取string值
        /// </summary>
        /// <param name="index">字符串索引位置</param>
        /// <param name="count">字符串长度</param>
        public string GetString(int index, int count)
        {
            return Encoding.UTF8.GetString(data, index, count);
        }

        /// <summary>
        /// 计算字符串序列化后的长度
        /// </summary>
        /// <param name="value">字符串</param>
        public static int GetStringSize(string value)
        {
            // The length does not include a prefix; this pairs with SetString and GetString(index,
            // count).
            return Encoding.UTF8.GetByteCount(value);
        }

        /// <summary>
        /// 计算字符串序列化后的长度（带字符串长度描述符）
        /// </summary>
        /// <param name="value">字符串</param>
        public static int GetAutoStringSize(string value)
        {
            // Returns the prefix length plus the string's UTF-8 length. Strings under 128 bytes
            // take a 1-byte prefix, and those under 0x4000 take 2 bytes. Longer ones take 5. For
            // example, "abc" gives 4 and a 200-byte string gives 202.
            int size = Encoding.UTF8.GetByteCount(value);
            if (size < 128)
                return size + 1;
            else if (size < 0x4000)
                return size + 2;
            else
                return size + 5;
        }

        /// <summary>
        /// 获取字符串数据（带字符串长度描述符）
        /// </summary>
        /// <param name="index">字符串索引位置</param>
        public string GetAutoString(int index)
        {
            return GetAutoString(ref index);
        }

        /// <summary>
        /// 获取字符串数据（带字符串长度描述符）
        /// </summary>
        /// <param name="index">字符串索引位置（自动增加一个字符串的长度）</param>
        public string GetAutoString(ref int index)
        {
            int size;
            string value;
            // Byte values below 0x80 hold the length directly. Values 0x80 to 0xBF mean the low 6
            // bits plus the next byte shifted left by 6. Values of 0xC0 and above mean the low 6
            // bits plus the following Int32 shifted left by 6.
            if (data[index] < 128)
            {
                size = data[index];
                value = Encoding.UTF8.GetString(data, index + 1, size);
                index += 1 + size;
            }
            else if (data[index] < 0xc0)
            {
                // Example: prefix bytes 0x88 and 0x03 give 8 + (3 << 6) = 200 bytes of text,
                // starting at index + 2.
                size = (data[index] & 0x3f) + (data[index + 1] << 6);
                value = Encoding.UTF8.GetString(data, index + 2, size);
                index += 2 + size;
            }
            else
            {
                size = (data[index] & 0x3f) + (BitConverter.ToInt32(data, index + 1) << 6);
                value = Encoding.UTF8.GetString(data, index + 5, size);
                // index is moved past the prefix and the text, so calls can read consecutive
                // strings.
                index += 5 + size;
            }
            return value;
        }

        /// <summary>
        /// 修改short值
        /// </summary>
        /// <param name="index">变量在数据中的索引位置</param>
        public void SetInt16(int index, short value)
        {
            BitConverter.GetBytes(value).CopyTo(data, index);
        }

        /// <summary>
        /// 修改ushort值
        /// </summary>
        /// <param name="index">变量在数据中的索引位置</param>
        public void SetUInt16(int index, ushort value)
        {
            BitConverter.GetBytes(value).CopyTo(data, index);
        }

        /// <summary>
        /// 修改int值
        /// </summary>
        /// <param name="index">变量在数据中的索引位置</param>
        public void SetInt32(int index, int value)
        {
            BitConverter.GetBytes(value).CopyTo(data, index);
        }

        /// <summary>
        /// 修改uint值
        /// </summary>
        /// <param name="index">变量在数据中的索引位置</param>
        public void SetUInt32(int index, uint value)
        {
            BitConverter.GetBytes(value).CopyTo(data, index);
        }

        /// <summary>
        /// 修改long值
        /// </summary>
        /// <param name="index">变量在数据中的索引位置</param>
        public void SetInt64(int index, long value)
        {
            BitConverter.GetBytes(value).CopyTo(data, index);
        }

        /// <summary>
        /// 修改ulong值
        /// </summary>
        /// <param name="index">变量在数据中的索引位置</param>
        public void SetUInt64(int index, ulong value)
        {
            BitConverter.GetBytes(value).CopyTo(data, index);
        }

        /// <summary>
        /// 修改float值
        /// </summary>
        /// <param name="index">变量在数据中的索引位置</param>
        public void SetFloat(int index, float value)
        {
            BitConverter.GetBytes(value).CopyTo(data, index);
        }

        /// <summary>
        /// 修改double值
        /// </summary>
        /// <param name="index">变量在数据中的索引位置</param>
        public void SetDouble(int index, double value)
        {
            BitConverter.GetBytes(value).CopyTo(data, index);
        }

        /// <summary>
        /// 修改string值
        /// </summary>
        /// <param name="index">字符串在数据中的索引位置</param>
        /// <param name="value">要修改的字符串</param>
        public void SetString(int index, string value)
        {
            // Writes the raw UTF-8 bytes with no length prefix. The caller must know the length to
            // read it back.
            Encoding.UTF8.GetBytes(value, 0, value.Length, data, index);
        }

        /// <summary>
        /// 修改string值（带字符串长度描述符）
        /// </summary>
        /// <param name="index">字符串在数据中的索引位置（自动增加一个字符串的长度）</param>
        /// <param name="value">要修改的字符串</param>
        public int SetAutoString(int index, string value)
        {
            // Returns the number of bytes written, including the prefix, so the caller can advance
            // its index.
            return SerializeAutoString(data, index, value, GetAutoStringSize(value));
        }

        /// <summary>
        /// 修改string值（带字符串长度描述符）
        /// </summary>
        /// <param name="index">字符串在数据中的索引位置（自动增加一个字符串的长度）</param>
        /// <param name="value">要修改的字符串</param>
        /// <param name="size">要修改的的字符串长度（带字符串长度描述符）</param>
        public int SetAutoString(int index, string value, int size)
        {
            // size must be the value GetAutoStringSize gives for the same string, because the
            // prefix form is chosen from it.
            return SerializeAutoString(data, index, value, size);
        }

        public static int SerializeAutoString(byte[] buffer, int index, string value, int size)
        {
            // size includes the prefix, so the limits are one or two above those in
            // GetAutoStringSize. For example, 129 means a 128-byte string with a 1-byte prefix,
            // which would not fit the 7-bit form.
            if (size < 129)
            {
                buffer[index] = (byte)(size - 1);
                Encoding.UTF8.GetBytes(value, 0, value.Length, buffer, index + 1);
                return size;
            }
            else if (size < 0x4002)
            {
                size -= 2;
                // Example with 200 text bytes (size 202): 202 - 2 = 200; the first byte is (200 &
                // 0x3f) | 0x80 = 0x88 and the second is 200 >> 6 = 3.
                buffer[index] = (byte)((size & 0x3f) | 0x80);
                buffer[index + 1] = (byte)(size >> 6);
                Encoding.UTF8.GetBytes(value, 0, value.Length, buffer, index + 2);
                return size + 2;
            }
            else
            {
                size -= 5;
                buffer[index] = (byte)((size & 0x3f) | 0xc0);
                // The 5-byte form stores the remaining bits as an Int32 after the 6-bit tag byte,
                // which GetAutoString reads back with ToInt32.
                BitConverter.GetBytes(size >> 6).CopyTo(buffer, index + 1);
                Encoding.UTF8.GetBytes(value, 0, value.Length, buffer, index + 5);
                return size + 5;
            }
        }

        /// <summary>
        /// 储存包头到发送缓冲区
        /// </summary>
        public void StoreHead(byte[] head, ICryptoTransform encryptor)
        {
            // The whole buffer is first filled with random bytes. The unused bytes 12–19 and 32–47
            // therefore carry no fixed pattern, and the fields written next overwrite their own
            // slots.
            random_seed.NextBytes(head);
            BitConverter.GetBytes(id).CopyTo(head, 0);
            BitConverter.GetBytes(command).CopyTo(head, 8);
            BitConverter.GetBytes(result).CopyTo(head, 10);
            BitConverter.GetBytes(size).CopyTo(head, 20);
            BitConverter.GetBytes(crcdata).CopyTo(head, 24);
            // The header checksum is computed by Crc32.GetCRC32 over bytes 0–27, which covers
            // every field except itself; ParseHead repeats the same check.
            crchead = Crc32.GetCRC32(head, 28);
            BitConverter.GetBytes(crchead).CopyTo(head, 28);
            // EncryptData encrypts the first 32 bytes. Those 32 bytes are a whole number of AES
            // blocks, so AesManaged's default PKCS7 padding adds a full 16-byte block, and the
            // output fills exactly the 48-byte header.
            if (encryptor != null)
                EncryptData(head, encryptor);
        }

        /// <summary>
        /// 储存数据
        /// </summary>
        public void StoreData(ICryptoTransform encryptor)
        {
            if (data == null)
                return;

            // The checksum covers only the logical size bytes and is taken before encryption, so
            // the receiver checks it after decrypting.
            crcdata = Crc32.GetCRC32(data, (int)size);
            if (encryptor != null)
                EncryptData(data, encryptor);
        }

        /// <summary>
        /// 从接收缓冲区解析数据包头
        /// </summary>
        public int ParseHead(byte[] head, ICryptoTransform decryptor)
        {
            // The header must be decrypted before any field can be read.
            if (decryptor != null)
                DecryptData(head, decryptor);
            id = BitConverter.ToUInt64(head, 0);
            command = BitConverter.ToUInt16(head, 8);
            result = BitConverter.ToUInt16(head, 10);
            size = BitConverter.ToUInt32(head, 20);
            crcdata = BitConverter.ToUInt32(head, 24);
            crchead = BitConverter.ToUInt32(head, 28);
            // Returns 1 on a checksum mismatch or when the declared size is over 0x4000000 bytes
            // (64 MiB). This stops a corrupt header from causing a huge allocation.
            if (crchead != Crc32.GetCRC32(head, 28) || size > MAX_DATA_SIZE)
                return 1;
            // The buffer is padded the same way the sender padded it, so the receiver reads
            // exactly as many bytes as were sent.
            data = size == 0 ? null : new byte[GetPacketDataSize(size)];
            return 0;
        }

        /// <summary>
        /// 解密数据包
        /// </summary>
        public int ParseData(ICryptoTransform decryptor)
        {
            // A packet with no body is always valid.
            if (data == null)
                return 0;

            if (decryptor != null)
                DecryptData(data, decryptor);
            // A nonzero return makes HandleRecv log the error and end the connection.
            if (crcdata != Crc32.GetCRC32(data, (int)size))
                return 1;
            return 0;
        }

		/// <summary>
		/// 加密解密模块
		/// </summary>
		/// <param name="data">数据</param>
		/// <param name="crypto">加密解密Crypto对象</param>
		private void EncryptData(byte[] data, ICryptoTransform crypto)
		{
            // The stream wraps the same array, so the ciphertext overwrites the plaintext. Only
            // data.Length - 16 bytes are fed in, leaving room for the padding block that
            // FlushFinalBlock adds.
            CryptoStream cs = new CryptoStream(new MemoryStream(data), crypto, CryptoStreamMode.Write);
            cs.Write(data, 0, data.Length - 16);
            cs.FlushFinalBlock();
		}

        /// <summary>
        /// 加密解密模块
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="crypto">加密解密Crypto对象</param>
        private void DecryptData(byte[] data, ICryptoTransform crypto)
        {
            CryptoStream cs = new CryptoStream(new MemoryStream(data), crypto, CryptoStreamMode.Write);
            // The whole padded buffer is decrypted. After padding is removed, the plaintext
            // occupies the front of the array again, and the trailing bytes are ignored because
            // only size bytes are read.
            cs.Write(data, 0, data.Length);
            cs.FlushFinalBlock();
        }

        /// <summary>
        /// 获取协议长度
        /// </summary>
        public static uint GetPacketDataSize(uint size)
        {
            // Rounds up to a multiple of 16 and adds one extra 16-byte block for encryption
            // padding. For example, size 20 gives 32 + 16 = 48, and size 32 gives 32 + 16 = 48.
            return ((size + 15) & 0xfffffff0) + 16;
        }

        /// <summary>
        /// Used only to fill unused header bytes.
        /// </summary>
        private static readonly Random random_seed = new Random();
        private static long current_id = 0;
    }
}
