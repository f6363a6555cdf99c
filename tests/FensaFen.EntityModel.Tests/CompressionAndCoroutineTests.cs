using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class CompressionAndCoroutineTests {

    [Fact]
    public void CompressingAFileStreamPastItsHeaderRoundTripsTheRest() {
      // i % 251 cycles through 0..250, so byte 251 is 0 again and the payload is not one repeated
      // value.
      var payload = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
      var path = Path.GetTempFileName();
      try {
        File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 }.Concat(payload).ToArray());
        using (var file = File.OpenRead(path)) {
          // Skips the four header bytes; only what follows the stream's position must come back.
          file.Position = 4;
          var compressed = Compression.Compress(file);
          var restored = ((MemoryStream)Compression.Decompress(compressed)).ToArray();
          Assert.Equal(payload, restored);
        }
      } finally {
        File.Delete(path);
      }
    }

    [Fact]
    public void AParallelCoroutineThatCancelsItselfCompletesOnce() {
      var completions = 0;
      // The coroutine cancels before yielding anything, yet the completion callback must still run
      // exactly once.
      var op = Coroutine.StartParallel(CancelAtOnce, o => completions++);
      Assert.True(op.Cancelled);
      Assert.Equal(1, completions);
    }

    private static IEnumerable<INotifyCompleted> CancelAtOnce(CoroutineOperation op) {
      op.Cancel();
      yield break;
    }
  }
}
