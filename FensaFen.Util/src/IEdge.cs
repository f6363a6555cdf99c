/*
 * Links a parent value to a child value of the same type.
 */
namespace FensaFen.Util {
  public interface IEdge<T> {
    T Child { get; }
    T Parent { get; }
  }
}
