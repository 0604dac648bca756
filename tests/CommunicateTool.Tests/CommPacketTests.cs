/*
 * Checks CommPacket in two ways. Typed fields set at fixed offsets read back unchanged. A packet
 * stored into a head buffer and a data buffer, then parsed by a fresh packet, gives back its
 * fields both without a transform and with AES, while a flipped bit in either part or a declared
 * size above MAX_DATA_SIZE makes parsing return 1.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CommunicateTool.Tests
{
    /// <summary>数据包字段和线上格式的测试</summary>
    public class CommPacketTests
    {
        /// <summary>Set…写入的数字和字符串由Get…读回，自动字符串使用1、2、5字节长度描述符</summary>
        [Fact]
        public void FieldsReadBackWhatWasSet()
        {
            // The three texts are sized so their auto strings need descriptors of 1, 2 and 5
            // bytes, as the descriptor_sizes check below expects. The third mixes in a multi-byte
            // character.
            string[] texts = { new string('a', 127), new string('b', 0x3fff), "世" + new string('c', 0x3ffe) };
            // 65536 data bytes hold the fixed fields at offsets 0 to 45 and all three auto strings
            // after them.
            CommPacket packet = new CommPacket(0, 10).CreateData(0x10000);
            packet.SetInt16(0, -2);
            packet.SetUInt16(2, 65000);
            packet.SetInt32(4, -70000);
            packet.SetUInt32(8, 4000000000);
            packet.SetInt64(12, -5000000000);
            packet.SetUInt64(20, ulong.MaxValue - 1);
            packet.SetFloat(28, 1.5f);
            packet.SetDouble(32, -2.25);
            // "世界" is six UTF-8 bytes, matching the length passed to GetString below, so the auto
            // strings start at 46.
            packet.SetString(40, "世界");
            int index = 46;
            foreach (string text in texts)
                index += packet.SetAutoString(index, text);

            Assert.Equal(-2, packet.GetInt16(0));
            Assert.Equal(65000, packet.GetUInt16(2));
            Assert.Equal(-70000, packet.GetInt32(4));
            Assert.Equal(4000000000, packet.GetUInt32(8));
            Assert.Equal(-5000000000, packet.GetInt64(12));
            Assert.Equal(ulong.MaxValue - 1, packet.GetUInt64(20));
            Assert.Equal(1.5f, packet.GetFloat(28));
            Assert.Equal(-2.25, packet.GetDouble(32));
            Assert.Equal("世界", packet.GetString(40, 6));
            index = 46;
            int[] descriptor_sizes = { 1, 2, 5 };
            for (int i = 0; i < texts.Length; i++)
            {
                int start = index;
                // GetAutoString advances index past the descriptor and the text.
                Assert.Equal(texts[i], packet.GetAutoString(ref index));
                Assert.Equal(CommPacket.GetAutoStringSize(texts[i]), index - start);
                // The auto size minus the plain string size is the descriptor length.
                Assert.Equal(descriptor_sizes[i], index - start - CommPacket.GetStringSize(texts[i]));
            }
        }

        /// <summary>包头和数据存储后解析回原值，改动的字节和超长的数据长度使解析失败</summary>
        [Fact]
        public void WireFormatRoundTripsAndRejectsChangedBytes()
        {
            byte[] iv = new byte[16];
            // A null Aes runs the pass with no transform, and the second pass encrypts with AES.
            foreach (Aes aes in new[] { null, Aes.Create() })
            {
                byte[] head_key = Encoding.ASCII.GetBytes("0123456789abcdef");
                byte[] data_key = Encoding.ASCII.GetBytes("0123456789abcdefghijklmnopqrstuv");
                // -1 changes nothing, 0 flips a bit of head byte 1, and 1 flips a bit of data byte
                // 1.
                for (int changed = -1; changed < 2; changed++)
                {
                    CommPacket sent = new CommPacket(0, 7, 3, 21);
                    sent.SetString(0, "twenty-one characters");
                    byte[] head = new byte[CommPacket.PACKET_HEAD_SIZE];
                    sent.StoreData(aes?.CreateEncryptor(data_key, iv));
                    sent.StoreHead(head, aes?.CreateEncryptor(head_key, iv));
                    // In both passes, StoreData leaves a 48-byte buffer for 21 bytes of content,
                    // so the stored length differs from size.
                    Assert.Equal(48, sent.data.Length);
                    if (changed == 0)
                        head[1] ^= 1;
                    if (changed == 1)
                        sent.data[1] ^= 1;

                    CommPacket received = new CommPacket();
                    int head_result = received.ParseHead(head, aes?.CreateDecryptor(head_key, iv));
                    Assert.Equal(changed == 0 ? 1 : 0, head_result);
                    if (head_result != 0)
                        continue;
                    // received was built empty, so ParseHead must have allocated data from the
                    // head before this copy.
                    Array.Copy(sent.data, received.data, sent.data.Length);
                    Assert.Equal(changed == 1 ? 1 : 0, received.ParseData(aes?.CreateDecryptor(data_key, iv)));
                    if (changed == 1)
                        continue;
                    // The id is compared with the sender's rather than with the 0 passed in.
                    Assert.Equal((sent.id, (ushort)7, (ushort)3, 21u), (received.id, received.command, received.result, received.size));
                    Assert.Equal("twenty-one characters", received.GetString(0));
                }
            }
            CommPacket oversized = new CommPacket(0, 7, 3, 0);
            // Storing a size one past MAX_DATA_SIZE is not refused, but parsing such a head
            // returns 1.
            oversized.size = CommPacket.MAX_DATA_SIZE + 1;
            byte[] oversized_head = new byte[CommPacket.PACKET_HEAD_SIZE];
            oversized.StoreHead(oversized_head, null);
            Assert.Equal(1, new CommPacket().ParseHead(oversized_head, null));
        }
    }
}
