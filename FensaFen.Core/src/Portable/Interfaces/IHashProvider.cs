namespace FensaFen.Portable.Interfaces {
  /// <summary>
  /// Calculates string hashes on the current platform.
  /// </summary>
  public interface IHashProvider {
    string CalcStringHash(string stringToHash, int maxChars);
    string CalcStringHash(string stringToHash, int maxChars, bool fipsCompliant);
  }
}
