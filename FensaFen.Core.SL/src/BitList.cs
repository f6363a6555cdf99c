using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.Core {
  /// <summary>
  /// A List of bools that allows to convert these bools into bytes
  /// </summary>
  public class BitList : List<Boolean> {

    /// <summary>
    /// Creates a BitList of a given length
    /// </summary>
    /// <param name="length">Length of the BitList</param>
    public BitList(Int32 length) : base(length) {
    }

    /// <summary>
    /// Creates a BitList from an IEnumerable of bytes
    /// </summary>
    /// <param name="bytes">Bytes from which to create a BitList</param>
    public BitList(IEnumerable<Byte> bytes)
      : base(BytesToBits(bytes)) {
    }

    /// <summary>
    /// Creates a BitList from an IEnumerable of booleans
    /// </summary>
    /// <param name="bools">Booleans</param>
    public BitList(IEnumerable<Boolean> bools)
      : base(bools) {
    }

    /// <summary>
    /// Converts the BitList into an array of bytes
    /// </summary>
    public Byte[] ToBytes() {
      // Eight bools make one byte, so a list of 16 bools yields 2 bytes, first eight bools first.
      return BitsToBytes(this);
    }
    
    /// <summary>
    /// Each byte expands to eight bools, most significant bit first, so 0x05 gives five falses,
    /// then true, false, true.
    /// </summary>
    private static IEnumerable<Boolean> BytesToBits(IEnumerable<Byte> bytes) {
      return (bytes.SelectMany(b => ByteToBits(b)));
    }

    private static Byte[] BitsToBytes(IEnumerable<Boolean> bits) {
      return Group(bits, 8).Select(bg => BitsToByte(bg)).ToArray();
    }

    /// <summary>
    /// bits[0] becomes the most significant bit, mirroring ByteToBits so bytes round-trip; true
    /// followed by six falses and a true gives 129.
    /// </summary>
    private static Byte BitsToByte(List<Boolean> bits) {
      Byte value = ToByte(bits[0]);
      for (Int32 i = 1; i < 8; i++) {
        value = (Byte)((value << 1) + ToByte(bits[i]));
      }
      return value;
    }

    /// <summary>
    /// Splits items into consecutive lists of groupSize; the last list holds whatever remains, and
    /// empty input yields no lists.
    /// </summary>
    private static IEnumerable<List<T>> Group<T>(IEnumerable<T> items, Int32 groupSize) {

      List<T> result = null;
      Int32 i = 0;
      foreach (var item in items) {
        Int32 r = (i % groupSize);
        if (r == 0) {
          if (result != null) {
            yield return result;
          }
          result = new List<T>(groupSize);
        }
        result.Add(item);
        i++;
      }

      if (result != null)
        yield return result;
    }

    private static Byte ToByte(Boolean bit) {
      return (Byte)(bit ? 1 : 0);
    }

    private static IEnumerable<Boolean> ByteToBits(Byte inputByte) {

      // i = 0 shifts by 7, so the top bit is produced first.
      for (Int32 i = 0; i < 8; i++)
        yield return ((1 & (inputByte >> (7 - i))) > 0);
    }

  }
}
