using System;
using System.Collections.Generic;
using System.Text;

namespace FensaFen.Util {
    /// <summary>
    /// Provides methods for sorting topologically a set of nodes (described by the edges which connect them)
    /// into a hierarchical order known as the Topological Sort.
    /// </summary>
    /// <example>
    /// This example shows how to use the <see cref="TopoSort"/> class.
    /// <code>
    /// IList&lt;T&gt; sortedModelList = TopoSort.Sort(edges);
    /// </code>
    /// </example>
    public static class TopoSort {
        
        /// <summary>
        /// Computes the Topological Sort (<see cref="TopoSort"/> class summary details)
        /// based on the provided edge list. If an edge list contains cycles, the cycles are broken by
        /// removing the parent link with the fewest relaionships
        /// </summary>
        /// <typeparam name="T">The type of node.</typeparam>
        /// <param name="pEdgeList">The graph edge list. You can think of the edge as a (parentNode, childNode) combination
        /// (<see cref="IEdge{T}"/> class)</param>
        /// <param name="pIsAcyclic">Reflects whether the algorithm had to break 
        /// any cycles to compute the Topological Sort. If true, the graph was acyclic.</param>
        /// <returns>Listing of the graph nodes in their topologically sorted order.</returns>
        /// <remarks>Note: There is some evidence that we have an O(N2) algorithm. If we really need O(N),
        /// see the discussion at http://stackoverflow.com/questions/427477/faster-estimation-of-topological-sort/428053.
        /// Also http://stackoverflow.com/questions/898049/given-a-partial-ordering-how-can-i-calculate-a-total-ordering
        /// and http://stackoverflow.com/questions/829978/algorithm-for-sorting-in-topological-order-aka-do-dependency-resolution-an
        /// </remarks>
        public static IList<T> Sort<T>(ICollection<IEdge<T>> pEdgeList, out bool pIsAcyclic) {
            // Vertices are keyed by node value, so T's Equals and GetHashCode decide which edges
            // share a vertex.
            Dictionary<T, Vertex<T>> oVertices = new Dictionary<T, Vertex<T>>();
            Queue<Vertex<T>> oQueue = new Queue<Vertex<T>>();
            
            // Output list of topologically sorted vertices
            List<T> oResult = new List<T>();

            // Presume that we are sorting an acyclic digraph.
            pIsAcyclic = true;

            // Quick escape for empty edge list
            if (pEdgeList.Count == 0) { return oResult; }

            // Iterate through the edge list adding vertices and maintaining parent relationship counts.
            pIsAcyclic = InitializeVertices(oVertices, pEdgeList);

            // Prime the Queue with the first bactch of children
            // that don't have any parents and are in the A-Okay
            // place in the graph to start the recursion.
            InitializeQueue(oQueue, oVertices);

            // Everything is initialzied, use the
            // iterative queue-based alogrithm to sort the vertices
            SortLoop(oQueue, oVertices, oResult);

            // If we have inverse edges (i.e. cycles) in the edge list, then we need
            // to handle them by "pseudo-removing" them from the graph
            while (oResult.Count != oVertices.Count) {
                pIsAcyclic = false;
                BreakNextCycle(oQueue, oVertices);
                SortLoop(oQueue, oVertices, oResult);
            }

            return oResult;
        }
        /// <summary>
        /// Computes the Topological Sort (<see cref="TopoSort"/> class summary details)
        /// based on the provided edge list. If an edge list contains cycles, the cycles are broken by
        /// removing the parent link with the fewest relaionships
        /// </summary>
        /// <typeparam name="T">The type of node.</typeparam>
        /// <param name="pEdgeList">The graph edge list. You can think of the edge as a (parentNode, childNode) combination
        /// (<see cref="IEdge{T}"/> class)</param>
        /// <returns>Listing of the graph nodes in their topologically sorted order.</returns>
        /// <remarks>Note: There is some evidence that we have an O(N2) algorithm. If we really need O(N),
        /// see the discussion at http://stackoverflow.com/questions/427477/faster-estimation-of-topological-sort/428053.
        /// Also http://stackoverflow.com/questions/898049/given-a-partial-ordering-how-can-i-calculate-a-total-ordering
        /// and http://stackoverflow.com/questions/829978/algorithm-for-sorting-in-topological-order-aka-do-dependency-resolution-an
        /// </remarks>
        public static IList<T> Sort<T>(ICollection<IEdge<T>> pEdgeList) {
            bool oIsAcyclic;
            return Sort(pEdgeList, out oIsAcyclic);
        }
        
        public static string EdgesToString<T>(ICollection<IEdge<T>> pEdges) {
            if ((pEdges == null)) {
                return string.Empty;
            }
            StringBuilder oStringBuilder = new StringBuilder();
            int oEdgeCnt = pEdges.Count;
            foreach (IEdge<T> oEdge in pEdges) {
                oStringBuilder.Append(oEdge.ToString());
                // The count is decremented before the test, so a separator is written after every
                // edge except the last.
                if ((--oEdgeCnt > 0)) {
                    oStringBuilder.Append(", ");
                }
            }
            return oStringBuilder.ToString();
        }
        
        /// <summary>
        /// Initializes the vertices based on the specified edge list. Skips over a duplicate (i.e. self-referencing) edge.
        /// </summary>
        /// <param name="pVertices">The vertices.</param>
        /// <param name="pEdgeList">The p edge list.</param>
        private static bool InitializeVertices<T>(IDictionary<T, Vertex<T>> pVertices, IEnumerable<IEdge<T>> pEdgeList) {
            bool oIsAcyclic = true;
            
            foreach (IEdge<T> oEdge in pEdgeList) {
                T oChildNode = oEdge.Child;
                T oParentNode = oEdge.Parent;
                Vertex<T> oChildVertex;
                if (pVertices.ContainsKey(oChildNode)) {
                    oChildVertex = pVertices[oChildNode];
                }
                else {
                    oChildVertex = new Vertex<T>(oChildNode);
                    pVertices.Add(oChildNode, oChildVertex);
                }
                Vertex<T> oParentVertex;
                if (pVertices.ContainsKey(oParentNode)) {
                    oParentVertex = pVertices[oParentNode];
                }
                else {
                    oParentVertex = new Vertex<T>(oParentNode);
                    pVertices.Add(oParentNode, oParentVertex);
                }
                // A self edge still registers the vertex, but it adds no child link or parent
                // count, so the vertex is never blocked by itself.
                if (oParentNode.Equals(oChildNode)) {
                    // Self referential edge -- graph is a cycle, and breaking 
                    // the recursive call sequence per unit count on the parent link 
                    // trick in SortLoop
                    oIsAcyclic = false;
                    continue;
                }
                oParentVertex.Children.Add(oChildVertex);
                // Duplicate edges are counted each time: the child is added to Children once per
                // edge, and SortLoop decrements the count once per entry, so the counts stay
                // balanced.
                ++oChildVertex.ParentLinkCount;
            }
            
            return oIsAcyclic;
        }
        
        private static void InitializeQueue<T>(Queue<Vertex<T>> pQueue, IDictionary<T, Vertex<T>> pVertices) {
            foreach (Vertex<T> oVertex in pVertices.Values) {
                if ((oVertex.ParentLinkCount == 0)) {
                    pQueue.Enqueue(oVertex);
                }
            }
        }
        
        private static void SortLoop<T>(Queue<Vertex<T>> pQueue, IDictionary<T, Vertex<T>> pVertices, IList<T> pResult) {
            
            while ((pQueue.Count != 0)) {
                Vertex<T> oVertex = pQueue.Dequeue();
                pResult.Add(oVertex.Node);
                foreach (Vertex<T> oChildVertex in oVertex.Children) {
                    // A vertex is queued only when its last parent is output. A vertex already
                    // forced out by BreakNextCycle has a count of 0, which goes negative here and
                    // is not queued again.
                    if ((--oChildVertex.ParentLinkCount == 0)) {
                        pQueue.Enqueue(oChildVertex);
                    }
                }
            }
        }
        
        private static void BreakNextCycle<T>(Queue<Vertex<T>> pQueue, IDictionary<T, Vertex<T>> pVertices) {
            Vertex<T> oBrokenVertex = null;
            foreach (Vertex<T> oVertex in pVertices.Values) {
                // Picks the blocked vertex with the fewest remaining parent links. Ties go to the
                // one with more children, and if both are equal the first one found in dictionary
                // order stays.
                if ((oVertex.ParentLinkCount > 0)) {
                    // Vertex is unresolved within cycle
                    // Break the cycle between the parent and child linked
                    // by the vertex with the smallest incoming edge count.
                    // If the incoming edge counts are equal, break the link
                    // between the vertex with the most children (child links).
                    if (((oBrokenVertex == null) 
                                || (oBrokenVertex.ParentLinkCount > oVertex.ParentLinkCount))) {
                        oBrokenVertex = oVertex;
                    }
                    else if (((oBrokenVertex.ParentLinkCount == oVertex.ParentLinkCount) 
                                && (oBrokenVertex.Children.Count < oVertex.Children.Count))) {
                        oBrokenVertex = oVertex;
                    }
                }
            }
            // Break this cycle by setting the incoming edge count to zero.
            oBrokenVertex.ParentLinkCount = 0;
            pQueue.Enqueue(oBrokenVertex);
        }
        
        private class Vertex<T> {
            
            private int mParentLinkCount;
            
            private T mNode;
            
            private List<Vertex<T>> mChildren;
            
            public Vertex(T pNode) {
                mNode = pNode;
                mChildren = new List<Vertex<T>>();
            }
            
            public int ParentLinkCount {
                get {
                    return mParentLinkCount;
                }
                set {
                    mParentLinkCount = value;
                }
            }
            
            public T Node {
                get {
                    return mNode;
                }
            }
            
            public List<Vertex<T>> Children {
                get {
                    return mChildren;
                }
                set {
                    mChildren = value;
                }
            }
        }
    }
}
