namespace CommunicateTool
{
    /// <summary>
    /// CRC-32校验，计算交给System.IO.Hashing
    /// </summary>
    public static class Crc32
    {
        /// <summary>
        /// 计算数据前size个字节的CRC-32校验值
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="size">参与校验的字节数</param>
        public static uint GetCRC32(byte[] data, int size)
        {
            // Only the first size bytes are hashed; the span constructor throws if size is
            // negative or beyond data.Length.
            return System.IO.Hashing.Crc32.HashToUInt32(new System.ReadOnlySpan<byte>(data, 0, size));
        }
    }
}
