/*
 * Checks the reflection helpers against the small types declared here. IProbedService and
 * ProbedService are also used by CompositionTests.
 */
using System.Collections.Generic;
using FensaFen.Core.Reflection;
using Xunit;

namespace FensaFen.Core.Tests {
  public interface IProbedService { }

  public class ProbedService : IProbedService { }

  public class ScoreBoard {
    public string Name { get; set; }
    public SortedDictionary<string, int> Scores { get; set; }
    public int Rename(string name) { Name = name; return name.Length; }
    public static string LastTitle;
    public static int SetTitle(string title) { LastTitle = title; return title.Length; }
  }

  public class ReflectionTests {
    [Fact]
    public void InterfaceDeclaredBesideItsOnlyImplementationGivesThatImplementation() {
      // Only this test assembly is searched, and ProbedService is its only implementation of the
      // interface.
      var instance = ReflectionFns.GetInstanceImplementing<IProbedService>(new[] { typeof(ReflectionTests).Assembly.GetName().Name });
      Assert.IsType<ProbedService>(instance);
    }

    [Fact]
    public void DeepCloneKeepsASortedDictionaryMember() {
      // Keys are inserted as b then a. The clone must be a separate dictionary that still lists a
      // before b.
      var board = new ScoreBoard { Name = "final", Scores = new SortedDictionary<string, int> { { "b", 2 }, { "a", 1 } } };
      var clone = ReflectionCloner.DeepClone(board);
      Assert.NotSame(board.Scores, clone.Scores);
      Assert.Equal(new[] { "a", "b" }, clone.Scores.Keys);
      Assert.Equal(new[] { 1, 2 }, clone.Scores.Values);
    }

    [Fact]
    public void ComparerTakesItemsWhoseSelectedValueIsNull() {
      // Items are compared by Name alone. Two boards with null Name count as equal, so the second
      // Add is refused and the set holds 2 items.
      var set = new HashSet<ScoreBoard>(new DynamicComparer<ScoreBoard, string>(b => b.Name));
      Assert.True(set.Add(new ScoreBoard()));
      Assert.False(set.Add(new ScoreBoard()));
      Assert.True(set.Add(new ScoreBoard { Name = "final" }));
      Assert.Equal(2, set.Count);
    }

    [Fact]
    public void PropertyGetReadsANumberAsObject() {
      // Length is an int, read through a getter typed to return object; "final" gives 5.
      var getLength = MemberInfoFns.BuildPropertyGet<object>(typeof(string).GetProperty("Length"));
      Assert.Equal(5, getLength("final"));
    }

    [Fact]
    public void FastVoidMethodInvokeCallsAMethodThatReturnsAValue() {
      var board = new ScoreBoard();
      // Rename returns the name's length; the void invoker drops that value, and only the Name it
      // set is checked.
      MemberInfoFns.FastVoidMethodInvoke(board, typeof(ScoreBoard).GetMethod("Rename"), "final");
      Assert.Equal("final", board.Name);
    }

    [Fact]
    public void StaticVoidMethodCallCallsAMethodThatReturnsAValue() {
      // The built delegate takes the arguments as an object array. SetTitle's return value is
      // dropped, and its effect shows in LastTitle.
      MemberInfoFns.BuildStaticVoidMethodCall(typeof(ScoreBoard).GetMethod("SetTitle"))(new object[] { "final" });
      Assert.Equal("final", ScoreBoard.LastTitle);
    }
  }
}
