// Stand-in for Vallevia's package download service (PackageDownloadService.svc): the blank pictures and silent audio
// that take the place of the real covers, card pictures and recordings (git holds text only).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PackageServer
{
    internal static class Placeholders
    {
        /// <summary>A white square PNG (8-bit RGB) of the given size.</summary>
        public static byte[] Png(int nSize = 64)
        {
            byte[] aRaw = new byte[nSize * (1 + nSize * 3)];
            for (int y = 0; y < nSize; y++)
            {
                int nRow = y * (1 + nSize * 3);
                aRaw[nRow] = 0; // filter type none
                for (int i = 1; i <= nSize * 3; i++)
                {
                    aRaw[nRow + i] = 0xFF;
                }
            }
            MemoryStream aIdat = new MemoryStream();
            using (ZLibStream aZ = new ZLibStream(aIdat, CompressionLevel.Optimal, true))
            {
                aZ.Write(aRaw, 0, aRaw.Length);
            }

            MemoryStream aPng = new MemoryStream();
            aPng.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            byte[] aHeader = new byte[13];
            WriteBigEndian(aHeader, 0, (uint)nSize);
            WriteBigEndian(aHeader, 4, (uint)nSize);
            aHeader[8] = 8;  // bit depth
            aHeader[9] = 2;  // colour type RGB
            WriteChunk(aPng, "IHDR", aHeader);
            WriteChunk(aPng, "IDAT", aIdat.ToArray());
            WriteChunk(aPng, "IEND", Array.Empty<byte>());
            return aPng.ToArray();
        }

        /// <summary>About a quarter second of silence: MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz, mono) with empty granules.</summary>
        public static byte[] Mp3(int nFrames = 10)
        {
            const int nFrameLength = 417; // 144 * 128000 / 44100, no padding
            byte[] aOut = new byte[nFrames * nFrameLength];
            for (int i = 0; i < nFrames; i++)
            {
                int n = i * nFrameLength;
                aOut[n] = 0xFF;
                aOut[n + 1] = 0xFB; // MPEG-1, Layer III, no CRC
                aOut[n + 2] = 0x90; // 128 kbit/s, 44.1 kHz
                aOut[n + 3] = 0xC4; // mono, original
            }
            return aOut;
        }

        private static void WriteChunk(Stream aOut, string sType, byte[] aData)
        {
            byte[] aLength = new byte[4];
            WriteBigEndian(aLength, 0, (uint)aData.Length);
            aOut.Write(aLength);
            byte[] aTypeAndData = new byte[4 + aData.Length];
            Encoding.ASCII.GetBytes(sType).CopyTo(aTypeAndData, 0);
            aData.CopyTo(aTypeAndData, 4);
            aOut.Write(aTypeAndData);
            byte[] aCrc = new byte[4];
            WriteBigEndian(aCrc, 0, Crc32(aTypeAndData));
            aOut.Write(aCrc);
        }

        private static void WriteBigEndian(byte[] aBuffer, int nOffset, uint nValue)
        {
            aBuffer[nOffset] = (byte)(nValue >> 24);
            aBuffer[nOffset + 1] = (byte)(nValue >> 16);
            aBuffer[nOffset + 2] = (byte)(nValue >> 8);
            aBuffer[nOffset + 3] = (byte)nValue;
        }

        private static uint Crc32(byte[] aData)
        {
            uint nCrc = 0xFFFFFFFF;
            foreach (byte b in aData)
            {
                nCrc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    nCrc = (nCrc & 1) != 0 ? (nCrc >> 1) ^ 0xEDB88320 : nCrc >> 1;
                }
            }
            return ~nCrc;
        }
    }
}
