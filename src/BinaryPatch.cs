/*
 * Rebuilds a new file from an old file and a BSDIFF40 patch. The path overload opens the three
 * files and hands them to the stream overload. That overload reads the 32-byte header and loads
 * the control, diff and extra sections. It wraps each section in a BZip2 decompressor and builds
 * the whole output in memory before writing it once. The patch stream must support Length and
 * Position, because the extra section is everything that follows the diff section.
 */
using ICSharpCode.SharpZipLib.BZip2;

namespace CyreTra;

/// <summary>bsdiff / BSDIFF40（压缩段用 SharpZipLib：BZip2InputStream）。</summary>
internal static class BinaryPatch
{
  public static void Apply(string oldFile, string patchFile, string newFile)
  {
    using var oldFs = File.OpenRead(oldFile);
    using var patchFs = File.OpenRead(patchFile);
    using var newFs = File.Create(newFile);
    Apply(oldFs, patchFs, newFs);
  }

  public static void Apply(Stream oldFile, Stream patchFile, Stream newFile)
  {
    byte[] header = new byte[32];
    ReadExact(patchFile, header, 0, 32);
    if (header[0] != 'B' || header[1] != 'S' || header[2] != 'D' || header[3] != 'I' ||
        header[4] != 'F' || header[5] != 'F' || header[6] != '4' || header[7] != '0')
      throw new InvalidDataException("不是有效的 bsdiff 补丁（BSDIFF40）");

    // The header holds three sign-magnitude lengths at offsets 8, 16 and 24: the compressed
    // control size, the compressed diff size and the final output size.
    long ctrlLen = ReadInt64(header, 8);
    long diffLen = ReadInt64(header, 16);
    long newSize = ReadInt64(header, 24);
    if (ctrlLen < 0 || diffLen < 0 || newSize < 0)
      throw new InvalidDataException("补丁头损坏");

    var ctrlBlob = new byte[ctrlLen];
    ReadExact(patchFile, ctrlBlob, 0, (int)ctrlLen);
    var diffBlob = new byte[diffLen];
    ReadExact(patchFile, diffBlob, 0, (int)diffLen);
    var extraBlob = new byte[checked((int)(patchFile.Length - patchFile.Position))];
    ReadExact(patchFile, extraBlob, 0, extraBlob.Length);

    using var ctrl = new BZip2InputStream(new MemoryStream(ctrlBlob));
    using var diff = new BZip2InputStream(new MemoryStream(diffBlob));
    using var extra = new BZip2InputStream(new MemoryStream(extraBlob));

    var oldData = ReadAll(oldFile);
    var newData = new byte[newSize];

    long oldPos = 0, newPos = 0;
    var tuple = new long[3];
    var buf8 = new byte[8];

    // Each control triple gives the number of diff bytes to add onto old data, then the number of
    // extra bytes to copy, then a signed jump that moves oldPos afterwards.
    while (newPos < newSize)
    {
      for (int i = 0; i < 3; i++)
      {
        ReadExact(ctrl, buf8, 0, 8);
        tuple[i] = ReadInt64(buf8, 0);
      }

      if (newPos + tuple[0] > newSize) throw new InvalidDataException("补丁损坏（diff 段越界）");
      ReadExact(diff, newData, (int)newPos, (int)tuple[0]);
      // Byte addition wraps modulo 256. Where oldPos+i falls outside the old data, the byte read
      // from the diff stream is kept unchanged.
      for (long i = 0; i < tuple[0]; i++)
      {
        if (oldPos + i >= 0 && oldPos + i < oldData.Length)
          newData[newPos + i] += oldData[oldPos + i];
      }
      newPos += tuple[0];
      oldPos += tuple[0];

      if (newPos + tuple[1] > newSize) throw new InvalidDataException("补丁损坏（extra 段越界）");
      ReadExact(extra, newData, (int)newPos, (int)tuple[1]);
      newPos += tuple[1];
      oldPos += tuple[2];
    }

    newFile.Write(newData, 0, newData.Length);
    newFile.Flush();
  }

  private static byte[] ReadAll(Stream s)
  {
    if (s is MemoryStream ms) return ms.ToArray();
    using var m = new MemoryStream();
    s.CopyTo(m);
    return m.ToArray();
  }

  private static void ReadExact(Stream s, byte[] buf, int offset, int count)
  {
    int got = 0;
    while (got < count)
    {
      int n = s.Read(buf, offset + got, count - got);
      if (n <= 0) throw new EndOfStreamException("补丁数据不完整");
      got += n;
    }
  }

  private static long ReadInt64(byte[] buf, int offset)
  {
    // The low 63 bits are little-endian and the top bit of byte 7 is a sign flag, so the bytes 05
    // 00 00 00 00 00 00 80 decode to -5.
    long y = buf[offset + 7] & 0x7F;
    for (int i = 6; i >= 0; i--)
      y = y * 256 + buf[offset + i];
    if ((buf[offset + 7] & 0x80) != 0) y = -y;
    return y;
  }
}
