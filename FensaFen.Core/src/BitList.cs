using System.Collections.Generic;
using System.Linq;

namespace FensaFen.Core {
  /// <summary>
  /// A List&lt;bool&gt; with some useful extra methods.
  /// </summary>
  public class BitList : List<bool> {
    /// <summary>
    /// Constructs an instance of this class.
    /// </summary>
    /// <param name="length">The number of bits to preallocated for this structure.</param>
    public BitList(int length)
      : base(length) {
    }

    /// <summary>
    ///  Constructs an instance of this class.
    /// </summary>
    /// <param name="bytes">The bytes to be used for initializing the bit values in this BitList.</param>
    /// <remarks>
    /// 1st byte is the "most significant" byte with the 8 bits
    /// in each byte in most to least significant order.  
    /// </remarks>
    public BitList(IEnumerable<byte> bytes)
      : base(BytesToBits(bytes)) {
    }

    /// <summary>
    ///  Constructs an instance of this class.
    /// </summary>
    /// <param name="bools">The booleans to be used for initializing the bit values in this BitList.</param>
    public BitList(IEnumerable<bool> bools)
      : base(bools) {
    }

    /// <summary>
    /// Returns the bits in this BitList as bytes. Returns the minimum number of bytes required 
    /// not counting the trailing zeros that may have to be appended. For example, 4 bits of 0101 will return a 1 byte array
    /// with a value of 5. 5 bits of 11111 will return a one byte array - (31) and those 5 lower bits will be unchanged.
    /// 9 bits will result in a two byte array.
    /// </summary>
    /// <returns>A byte array.</returns>
    public byte[] ToBytes() {
      return BitsToBytes(this);
    }

    private static IEnumerable<bool> BytesToBits(IEnumerable<byte> bytes) {
      // Each byte expands to 8 bits, most significant first, e.g. 5 becomes 00000101.
      return bytes.SelectMany(b => ByteToBits(b));
    }

    private static byte[] BitsToBytes(IEnumerable<bool> bits) {
      // A final group shorter than 8 bits is packed into the low bits without padding, e.g. 0101
      // becomes 5 and 9 bits become 2 bytes.
      var groups = Group(bits, 8);
      return groups.Select(bg => BitsToByte(bg)).ToArray();
    }

    private static byte BitsToByte(List<bool> bits) {
      // Assumes a non-empty group; Group never yields an empty one.
      var b = ToByte(bits[0]);
      for (var i = 1; i < bits.Count; i++) {
        b = (byte)((b << 1) + ToByte(bits[i]));
      }
      return b;
    }

    /// <summary>
    /// An empty input yields no groups, so ToBytes returns an empty array.
    /// </summary>
    private static IEnumerable<List<T>> Group<T>(IEnumerable<T> items, int groupSize) {
      List<T> retVal = null;
      var index = 0;
      foreach (var item in items) {
        var im = index % groupSize;
        if (im == 0) {
          if (retVal != null) yield return retVal;
          retVal = new List<T>(groupSize);
        }
        retVal.Add(item);
        index++;
      }
      if (retVal != null) {
        yield return retVal;
      }
    }

    private static byte ToByte(bool bit) {
      return (bit ? (byte)1 : (byte)0);
    }

    // http://stackoverflow.com/questions/63932/how-to-loop-through-a-byte-and-test-individual-bits
    private static IEnumerable<bool> ByteToBits(byte inputByte) {
      for (int p = 0; p < 8; p++) {
        yield return (((1 & (inputByte >> (7 - p))) > 0) ? true : false);
      }
    }
  }
}
