#define TRACE

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using FensaFen.Core.Composition;

namespace FensaFen.Core {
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
    
    /// <summary>
    /// Compile time trace output based on TRACE constant
    /// Debug output uses DEBUG constant
    /// </summary>
    /// <include file='../Doc/Code.xml' path='Code/Tracing/TraceFns/*' />
    public class TraceFns {
        
        static TraceFns() {
            __filters = new List<NamespaceFilter>();
            __lockObject = new object();
            // Allow only one thread to initialize the class
            lock (__lockObject) {
                Initialize();
            }
        }
        
        /// <summary>
        /// If the condition is false a message is returned in the assertion and logged to the Trace Log if 
        /// one exists.
        /// </summary>
        /// <include file='../Doc/Code.xml' path='Code/Tracing/TraceFns.Assert/*' />
        [Conditional("TRACE")]
        public static void Assert(bool condition) {
            StackAssert(condition, "");
        }
        
        /// <summary>
        /// If the condition is false a message is returned in the assertion and logged to the Trace Log if one
        /// exists.
        /// </summary>
        /// <param name="condition">A value convertible to bool. False produces a message;  true does not.</param>
        /// <param name="message">The message to log at assertion and return with an exception.</param>
        /// <include file='../Doc/Code.xml' path='Code/Tracing/TraceFns.Assert/*' />
        [Conditional("TRACE")]
        public static void Assert(bool condition, string message) {
            StackAssert(condition, message);
        }
        
        /// <summary>
        /// Used to throw and log an exception with an explicit message.
        /// </summary>
        /// <include file='../Doc/Code.xml' path='Code/Tracing/TraceFns.Fail/*' />
        [Conditional("TRACE")]
        public static void Fail(string message) {
            StackFail(message);
        }
        
        /// <summary>
        /// Writes an object's value to the trace log.
        /// </summary>
        /// <include file='../Doc/Code.xml' path='Code/Tracing/TraceFns.WriteLine/*' />
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        [Conditional("TRACE")]
        public static void WriteLine(object value) {
            if ((value == null)) {
                return;
            }
            // Goes through StackWriteLineIf rather than StackWriteLine so the call depth matches
            // the frame offset used by GetCallingStackFrame.
            StackWriteLineIf(true, value.ToString());
        }
        
        /// <summary>
        /// Writes an object's value to the trace log if a condition is met.
        /// </summary>
        /// <include file='../Doc/Code.xml' path='Code/Tracing/TraceFns.WriteLineIf/*' />
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        [Conditional("TRACE")]
        public static void WriteLineIf(bool condition, object value) {
            if ((value == null)) {
                return;
            }
            StackWriteLineIf(condition, value.ToString());
        }
        
        protected TraceFns() {
        }
        
        private static void Initialize() {
            __tracePublisher = TracePublisher.LocalInstance;
            
            // At design time no subscriber is created. Messages are still passed to the publisher,
            // but it drops them while nobody is subscribed.
            if (FensaFenConfig.DesignTimeExecution) {
                return;
            }
            
            __defaultSubscriber = new DefaultSubscriber();

#if SILVERLIGHT
            // If the configuration is not ready yet, completion is deferred to its initialized
            // event. Until then the filter list is empty, so every message passes.
            if (FensaFenConfig.Initialized) {
                CompleteTracingInitialization();
            } else {
                FensaFenConfig.FensaFenConfigInitialized += ((o, e) => CompleteTracingInitialization());
            }
#endif
            // On the desktop FensaFenConfig completes tracing once the CompositionHost is
            // initialized. Until then the filter list is empty, so every message passes.
        }
        
        internal static void CompleteTracingInitialization() {
            var oConfig = FensaFenConfig.Instance.Logging;
            // A failure reading the reject filters is swallowed so tracing can still start. Any
            // filters added before the failure stay in place.
            try {
                if ((oConfig.RejectFilters != null)) {
                    foreach (string oFilter in oConfig.RejectFilters) {
                        var oNewFilter = new NamespaceFilter(NamespaceFilterMode.Reject, oFilter);
                        __filters.Add(oNewFilter);
                    }
                }
            }
            catch {
            }
            
            try {
                if ((oConfig.AcceptFilters != null)) {
                    foreach (string oFilter in oConfig.AcceptFilters) {
                        var oNewFilter = new NamespaceFilter(NamespaceFilterMode.Accept, oFilter);
                        __filters.Add(oNewFilter);
                    }
                }
            }
            catch {
            }

            // Allow the subscriber to spool troubleshooting trace messages, but not write them out 
            // until we have redirected them to console, log, or trace as appropriate.
            __defaultSubscriber?.SetRuntimeLogger(); // none at design time (see Initialize)

            foreach (string oTryPath in FensaFenConfig.Instance.TryList) {
                WriteLine("FensaFenConfig resolution: " + oTryPath);
            }
            WriteLine(("Bound to .NET runtime version " + Environment.Version.ToString()));
            var oVersion = typeof(TraceFns).Assembly.FullName.Split(',');
            if ((oVersion.Length > 1)) {
                WriteLine("DevForce" + oVersion[1]);
            }
        }
        
        /// <summary>
        /// If the condition is false a message is returned in the assertion and logged to the Trace Log if one exists.
        /// </summary>
        /// <param name="pCondition">Assertion if this condition is not met</param>
        /// <param name="pMessage">The assertion message</param>
        protected static void StackAssert(bool pCondition, string pMessage) {
            if (pCondition) return;
            // The frame depth here matches StackWriteLineIf: public Assert, StackAssert,
            // GetCallingStackFrame, so frame 3 is again the caller of Assert.
            var oCallingFrame = GetCallingStackFrame();
            StackWriteLine(oCallingFrame, pMessage);
            // The message is logged before the throw, so the trace shows the assertion even if the
            // exception is caught and swallowed.
            throw new AssertionException(FormatMessage(oCallingFrame, pMessage));
        }
        
        /// <summary>
        /// Logs the message to the Trace Log if one exists and throws an assertion exception.
        /// </summary>
        /// <param name="pMessage">The assertion message</param>
        protected static void StackFail(string pMessage) {
            var oCallingFrame = GetCallingStackFrame();
            StackWriteLine(oCallingFrame, pMessage);
            throw new AssertionException(FormatMessage(oCallingFrame, pMessage));
        }
        
        /// <summary>
        /// Writes an object's value to the trace log if a condition is met.
        /// </summary>
        /// <param name="pCondition">if true, pMessage will get traced</param>
        /// <param name="pMessage">Message to log if condition is met</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        protected static void StackWriteLineIf(bool pCondition, string pMessage) {
            if (!pCondition) return;
            // GetCallingStackFrame must be called directly from here, not from a helper, or the
            // fixed frame offset of 3 would point one level too shallow.
            StackWriteLine(GetCallingStackFrame(), pMessage);
        }
        
        /// <summary>
        /// Writes a message to the TraceLog when a condition is met.
        /// </summary>
        /// <param name="pStackFrame">Stack Fram, used to retreive namespace information.</param>
        /// <param name="pMessage">Message to log</param>
        protected static void StackWriteLine(StackFrame pStackFrame, string pMessage) {
            if (!PassesFilter(GetNamespace(pStackFrame)))
                return;
            
            TraceMessage oTraceMessage = new TraceMessage(pStackFrame, pMessage);
            __tracePublisher.Publish(oTraceMessage);
        }
        
        /// <summary>
        /// Gets the calling method's stack frame.
        /// </summary>
        /// <returns>Calling methods stack frame.</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private static StackFrame GetCallingStackFrame() {
            // Skips three frames so the frame is the code that called the public TraceFns/DebugFns
            // method: GetCallingStackFrame, StackWriteLineIf or StackAssert/StackFail, then the
            // public entry. For example WriteLine -> StackWriteLineIf -> GetCallingStackFrame
            // gives frames 0..2, and frame 3 is the user's method. This only holds while none of
            // these layers is inlined, which is why they carry NoInlining.
            return new StackFrame(3);
        }
        
        /// <summary>
        /// Provides a debugging aid.
        /// </summary>
        /// <param name="pStackFrame">The stack where the assertion occured.</param>
        /// <param name="pMessage">Assertion message.</param>
        /// <returns>Formatted string describing the assertion.</returns>
        private static string FormatMessage(StackFrame pStackFrame, string pMessage) {
            var oMethodBase = pStackFrame.GetMethod();
            string oSourceName = ("Assertion Exception at: " + ((oMethodBase == null) ? "{Unknown}" : oMethodBase.ToString()));
            return ((oSourceName + ("\n   " + pMessage)));
        }
        
        /// <summary>
        /// Returns the namespace that declared the MethodInfo
        /// </summary>
        /// <param name="pStackFrame">Stack frame.</param>
        /// <returns>Namespace.</returns>
        private static string GetNamespace(StackFrame pStackFrame) {
            try {
                MethodBase oMethodBase = pStackFrame.GetMethod();
                if ((oMethodBase == null)) {
                    return "(Unknown)";
                }
                // A method with no declaring type makes this line throw, and the catch below turns
                // that into "(Unknown)".
                return oMethodBase.DeclaringType.FullName;
            }
            catch {
                return "(Unknown)";
            }
        }
        
        /// <summary>
        /// Determines if a namespace passes the filters defined 
        /// in the FensaFen application configuration file.
        /// </summary>
        /// <param name="pNamespace">The namespace.</param>
        protected static bool PassesFilter(string pNamespace) {
            // A null namespace becomes empty, so only a filter with an empty namespace can match
            // it.
            if (pNamespace == null) pNamespace = "";

            bool oIsAccepted = true;
            int namespaceLength = 0;
            
            // The longest matching filter prefix wins, and on equal length the later one in the
            // list wins. Accept filters are added after reject filters, so an accept and a reject
            // with the same namespace resolve to accept. With no matching filter the message is
            // accepted.
            foreach (var oFilter in __filters) {
                // This is a plain prefix test, so a filter "A.B" also matches "A.BC". The
                // namespace tested is the declaring type's full name, not only its namespace.
                if (oFilter.Namespace.Length >= namespaceLength 
                        && pNamespace.StartsWith(oFilter.Namespace)) {
                    oIsAccepted = (oFilter.Mode == NamespaceFilterMode.Accept);
                    namespaceLength = oFilter.Namespace.Length;
                }
            }
            
            return oIsAccepted;
        }
        
        private static List<NamespaceFilter> __filters;
        
        private static TracePublisher __tracePublisher;
        
        // Privately held subscriber.  Don't dispose.
        private static DefaultSubscriber __defaultSubscriber;
        
        // Used to guarantee that only one thread at a time 
        // initializes the TraceFns class.
        private static object __lockObject;
    }
    
#if SILVERLIGHT // the desktop class of this name is in 029
    /// <summary>
    /// A set of static methods that are very similar to 
    /// <see cref="FensaFen.Core.TraceFns"/>. (see FensaFen configuration topic for details)
    /// </summary>
    /// <include file='../Doc/Code.xml' path='Code/Tracing/DebugFns/Class/*' />
    public class DebugFns : TraceFns {
        
        /// <summary>
        /// If the condition is false a message is returned in the assertion and logged to 
        /// the Trace Log if one exists. This method deffers to <c>TraceFns.Assert(bool, string)</c>.
        /// </summary>
        /// <param name="condition">A value convertible to bool. False produces a message; true does not.</param>
        /// <include file='../Doc/Code.xml' path='Code/Tracing/DebugFns.Assert/*' />
        [Conditional("DEBUG")]
        public static new void Assert(bool condition) {
            StackAssert(condition, "");
        }
        
        /// <summary>
        /// If the condition is false a message is returned in the assertion and logged to the
        /// Trace Log if one exists. This method deffers to <c>TraceFns.Assert(bool, string)</c>.
        /// </summary>
        /// <param name="condition">A value convertible to bool. False produces a message; true does not.</param>
        /// <param name="message">The message to log at assertion and return with an exception.</param>
        [Conditional("DEBUG")]
        public static new void Assert(bool condition, string message) {
            TraceFns.StackAssert(condition, message);
        }
        
        /// <summary>
        /// Used to throw and log an exception with an explicit message. 
        /// This method defers to <c>TraceFns.Fail(string)</c>.
        /// </summary>
        /// <param name="message"></param>
        [Conditional("DEBUG")]
        public static new void Fail(string message) {
            TraceFns.StackFail(message);
        }
        
        /// <summary>
        /// Writes an object's value to the trace log. This method defers to 
        /// <c>TraceFns.WriteLine(object)</c>.
        /// </summary>
        /// <param name="aObject">Message to log</param>
        [Conditional("DEBUG")]
        public static new void WriteLine(object aObject) {
            if ((aObject == null)) {
                return;
            }
            // Uses the same call depth as TraceFns.WriteLine, so the recorded source is the caller
            // of DebugFns.WriteLine.
            StackWriteLineIf(true, aObject.ToString());
        }
        
        [Conditional("DEBUG")]
        public static new void WriteLineIf(bool condition, object aObject) {
            if ((aObject == null)) {
                return;
            }
            StackWriteLineIf(condition, aObject.ToString());
        }
        
        private DebugFns() {
        }
    }
    
#endif
    /// <summary>
    /// Default component that offers the ability to get a logger. 
    /// </summary>
    /// <remarks>
    /// Added to FensaFen.Core.dll by default. Used where no provider export is found.
    /// </remarks>
    [DefaultExport(typeof(ITraceLoggerProvider))]
    public class DefaultLoggerProvider : ITraceLoggerProvider {
        
        public ITraceLogger GetLogger() {
#if SILVERLIGHT
            return new NullLogger();
#else
            // the debug log: the logging logFile setting, resolved by FensaFenConfig
            var oLogFile = FensaFenConfig.Instance.Logging.FullyQualifiedLogFile;
            return string.IsNullOrEmpty(oLogFile) ? (ITraceLogger)new NullLogger() : new TraceFileLogger(oLogFile);
#endif
        }
    }
    
    /// <summary>
    /// Class that subscribes to TracePublisher to import logger components.
    /// </summary>
    internal class DefaultSubscriber : IDisposable {
        
        private TraceSubscriber _traceSubscriber;
        
        private object _lock = new object();
        
        private List<ITraceLogger> _loggers = new List<ITraceLogger>();
        
        private BootstrapLogger _boostrapLogger;
        
        private bool _isBootstrapping;
        
        private SynchronizationContext _syncContext;
        
        public DefaultSubscriber() {
            _syncContext = new SynchronizationContext();
            // Until SetRuntimeLogger runs, messages are buffered in the bootstrap logger so that
            // early trace output is not lost.
            Loggers.Add(_boostrapLogger = new BootstrapLogger());
            _isBootstrapping = true;
            StartSubscribing();
        }
        
        public void SetRuntimeLogger() {
            // Providers are resolved outside the lock, so composition work does not block the
            // publishing thread.
            IEnumerable<ITraceLoggerProvider> oLoggerProviders = CompositionHost.Instance.GetExportedInstances<ITraceLoggerProvider>(false, CreationPolicy.Any, null);
            // Falls back to the default export only when composition offers no provider. If there
            // is no default export either, the logger list ends up empty.
            if ((oLoggerProviders.Count() == 0)) {
                var oProvider = CompositionHost.Instance.GetDefaultInstance<ITraceLoggerProvider>(null);
                if ((oProvider != null)) {
                    oLoggerProviders = new[] {                        oProvider};
                }
            }
            List<ITraceLogger> oTempLoggers = oLoggerProviders.Select(p => p.GetLogger()).ToList();
            lock (_lock) {
                // The swap, the flag change and the replay happen under one lock so that a
                // replayed message is not interleaved with the loggers being replaced.
                Loggers.Clear();
                Loggers.AddRange(oTempLoggers);
                _isBootstrapping = false;
                if (_boostrapLogger != null) {
                    // Buffered messages are replayed in arrival order to the newly installed
                    // loggers.
                    foreach (TraceMessage oMessage in _boostrapLogger.Messages) {
                        LogMessage(oMessage);
                    }
                    _boostrapLogger = null;
                }
            }
        }
        
        private List<ITraceLogger> Loggers {
            get {
                return _loggers;
            }
        }
        
        private void LogMessage(object message) {
            foreach (ITraceLogger oLogger in Loggers) {
                if (oLogger.IsSingleThreaded) {
                    // Single-threaded loggers are posted through a plain SynchronizationContext,
                    // which queues the work to the thread pool instead of calling Log inline on
                    // this thread.
                    _syncContext.Post(x => oLogger.Log(x), message);
                }
                else {
                    oLogger.Log(message);
                }
            }
        }
        
        private void StartSubscribing() {
            _traceSubscriber = new TraceSubscriber();
            _traceSubscriber.Publish += PublishHandler;
            _traceSubscriber.StartSubscription();
        }
        
        private void PublishHandler(object sender, PublishEventArgs e) {
            // _isBootstrapping is read under _lock, so a message cannot land in the bootstrap
            // buffer after the replay in SetRuntimeLogger.
            lock (_lock) {
                if (_isBootstrapping) {
                    _boostrapLogger.Log(e.TraceMessage);
                    return;
                }
            }
            LogMessage(e.TraceMessage);
        }
        
        public void Dispose() {
            if ((_traceSubscriber != null)) {
                _traceSubscriber.StopSubscription();
                _traceSubscriber = null;
            }
        }
    }
    
#if SILVERLIGHT // the desktop class of this name is in 029
    internal class BootstrapLogger : ITraceLogger {
        
        private List<TraceMessage> __messages = new List<TraceMessage>();
        
        public void Log(object message) {
            TraceMessage oMessage;
            // The lock is static, so it is shared by all BootstrapLogger instances.
            lock (_lock) {
                oMessage = (message as TraceMessage);
                // Non-TraceMessage input is wrapped with the current frame, so its source is this
                // method rather than the original caller. A null message throws here.
                __messages.Add((oMessage != null) ? oMessage : new TraceMessage(new StackFrame(), message.ToString()));
            }
        }
        
        public bool IsSingleThreaded {
            get {
                return false;
            }
        }
        
        public IList<TraceMessage> Messages {
            get {
                lock (_lock) {
                    // AsReadOnly wraps the live list, so messages added later still show through
                    // the returned view even after the lock is released.
                    return __messages.AsReadOnly();
                }
            }
        }
        
        private static object _lock = new object();
    }
    
#endif
    [DataContract()]
    public class TraceMessage {
        
        public TraceMessage(string pMessage) : 
                this(null, pMessage) {
        }
        public TraceMessage(System.Diagnostics.StackFrame pStackFrame, string pMessage) : 
                this(pStackFrame, pMessage, true) {
        }
        public TraceMessage(System.Diagnostics.StackFrame pStackFrame, string pMessage, bool pGenerateMessageId) {
            if (pGenerateMessageId) {
                lock (msLockObject) {
                    // The counter starts at 0 and increments under a lock, so ids are unique per
                    // process until the int wraps around. The id 0 is also used when no id is
                    // requested.
                    mId = msId++;
                }
            }
            else {
                mId = 0;
            }
            System.Reflection.MethodBase oMethodBase = null;
            if ((pStackFrame != null)) {
                try {
                    oMethodBase = pStackFrame.GetMethod();
                }
                catch {
                }
            }
            if ((oMethodBase == null)) {
                mSource = "(Unknown)";
            }
            else {
                mSource = GetFullyQualifiedMethodName(oMethodBase);
            }
            // Uses local time, not UTC.
            mTimestamp = System.DateTime.Now;
            mMessage = pMessage;
            mUserName = GetUserName();
        }
        
        public System.DateTime Timestamp {
            get {
                return mTimestamp;
            }
        }
        
        public string UserName {
            get {
                return mUserName;
            }
        }
        
        public string Source {
            get {
                return mSource;
            }
        }
        
        public string Message {
            get {
                return mMessage;
            }
        }
        
        public int Id {
            get {
                return mId;
            }
        }
        
        protected static System.String GetFullyQualifiedMethodName(System.Reflection.MemberInfo pMemberInfo) {
            if ((pMemberInfo == null)) {
                throw new System.ArgumentNullException("pMemberInfo");
            }
            if ((pMemberInfo.DeclaringType != null)) {
                // Produces "Namespace.Type:Method", for example "A.B.C:Run". A member with no
                // declaring type gives ":Run".
                return pMemberInfo.DeclaringType.FullName + ":" + pMemberInfo.Name;
            }
            else {
                return ":" + pMemberInfo.Name;
            }
        }
        
        protected static string GetUserName() {
            return null;
        }
        
        public override System.String ToString() {
            return string.Format("{0} : {1} : {2} : {3} : {4}", mId, mTimestamp, mUserName, mSource, mMessage);
        }
        
        private static int msId;
        
        private static object msLockObject = new object();
        
        [DataMember]
        private int mId;
        
        [DataMember]
        private System.DateTime mTimestamp;
        
        [DataMember]
        private string mUserName;
        
        [DataMember]
        private string mSource;
        
        [DataMember]
        private string mMessage;
    }
    
#if SILVERLIGHT // the desktop class of this name is in 029
    public class TracePublisher : ITracePublisher, IDisposable {
        public static TracePublisher LocalInstance {
            get {
                // Double-checked creation: this fast path skips the lock once the instance exists,
                // and the check is repeated inside the lock so only one instance is ever created.
                if ((msInstance != null)) {
                    return msInstance;
                }
                lock (typeof(TracePublisher)) {
                    if ((msInstance == null)) {
                        msInstance = new TracePublisher();
                    }
                }
                return msInstance;
            }
        }
        
        public int ThreadKeepAliveMilliseconds {
            get {
                return mKeepAliveMilliseconds;
            }
            set {
                mKeepAliveMilliseconds = value;
            }
        }
        
        public void Subscribe(Guid pKey, ITraceSubscriberCallback pSubscriber) {
            // This check runs outside the lock. A duplicate key that slips past it makes
            // Dictionary.Add throw.
            if (mSubscribers.ContainsKey(pKey)) {
                return;
            }
            ITraceSubscriberCallback oSubscriber = pSubscriber;
            lock (((System.Collections.ICollection)(mSubscribers)).SyncRoot) {
                mSubscribers.Add(pKey, oSubscriber);
            }
        }
        
        public void Unsubscribe(Guid pKey) {
            if (!mSubscribers.ContainsKey(pKey)) {
                return;
            }
            lock (((System.Collections.ICollection)(mSubscribers)).SyncRoot) {
                mSubscribers.Remove(pKey);
            }
        }
        
        public void Publish(TraceMessage pTraceMessage) {
            // With no subscribers the message is dropped rather than queued, so nothing is stored
            // for a subscriber that joins later.
            if ((mSubscribers.Count == 0)) {
                return;
            }
            // The Queue is locked here with mLockObject2, the same lock ProcessQueue dequeues
            // under on another thread.
            lock (mLockObject2) {
                mTraceQueue.Enqueue(pTraceMessage);
            }
            ResumeProcessThread();
        }
        
        private void ResumeProcessThread() {
            // The check outside the lock is a fast path; it is repeated inside the lock so that at
            // most one worker is started at a time.
            if (((mTraceThread == null) 
                        || !mTraceThread.IsAlive)) {
                lock (mLockObject) {
                    if (((mTraceThread == null) 
                                || !mTraceThread.IsAlive)) {
                        mTraceThread = new System.Threading.Thread(ProcessQueue);
                        mTraceThread.Start();
                    }
                }
            }
        }
        
        private void ProcessQueue() {
            // After draining the queue, the worker sleeps for the keep-alive period and then
            // checks again, so it lives on while messages keep arriving. If the queue is empty
            // after the sleep, the thread ends and the next Publish starts a new one.
            while ((mTraceQueue.Count > 0)) {
                lock (mLockObject2) {
                    if ((mTraceQueue.Count > 0)) {
                        do {
                            PublishCore(mTraceQueue.Dequeue());
                        }
                        while ((mTraceQueue.Count > 0));
                    }
                }
                System.Threading.Thread.Sleep(ThreadKeepAliveMilliseconds);
            }
        }
        
        protected virtual void PublishCore(TraceMessage pTraceMessage) {
            ITraceSubscriberCallback oSubscriber;
            List<Guid> oKeys;
            lock (((System.Collections.ICollection)(mSubscribers)).SyncRoot) {
                // The keys are copied so that a subscriber whose OnPublish throws can be removed
                // while the loop continues.
                oKeys = mSubscribers.Keys.ToList();
                foreach (var oKey in oKeys) {
                    oSubscriber = mSubscribers[oKey];
                    try {
                        oSubscriber.OnPublish(pTraceMessage);
                    }
                    catch {
                        // Any exception from a subscriber unsubscribes it for good.
                        mSubscribers.Remove(oKey);
                    }
                }
            }
        }
        
        #region IDisposable Members
        
        public void Dispose() {
            Dispose(true);
            // Suppress finalization.
            System.GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool pDisposing) {
            if (pDisposing) {
                // A null frame gives the message the source "(Unknown)".
                var oTraceMessage = new TraceMessage(null, "TracePublisher shutting down");
                
                ITraceSubscriberCallback oSubscriber;
                lock (((System.Collections.ICollection)(mSubscribers)).SyncRoot) {
                    // Exceptions here are ignored rather than removing the subscriber, because the
                    // loop enumerates the live key collection.
                    foreach (var oKey in mSubscribers.Keys) {
                        oSubscriber = mSubscribers[oKey];
                        try {
                            oSubscriber.OnPublish(oTraceMessage);
                        }
                        catch {
                        }
                    }
                }
            }
        }
        #endregion
        
        #region Private & Protected Members
        private TracePublisher() {
            mTraceQueue = new Queue<TraceMessage>();
            mSubscribers = new Dictionary<Guid, ITraceSubscriberCallback>();
        }
        
        #region Private Data Fields
        // Instances
        private static TracePublisher msInstance;
        // Fields
        private Thread mTraceThread;
        
        private int mKeepAliveMilliseconds = 1000;
        // Synchronization
        private object mLockObject = new object();
        
        private object mLockObject2 = new object();
        // Subscription Support
        private Queue<TraceMessage> mTraceQueue;
        
        private Dictionary<Guid, ITraceSubscriberCallback> mSubscribers;
        #endregion
        #endregion
    }

    
#endif
    public partial class TraceSubscriber : ITraceSubscriberCallback {
        
        public TraceSubscriber() {
            // Captures the creating thread's context, so Publish handlers run there, for example
            // on the UI thread. Without one, a plain context posts to the thread pool.
            _syncContext = SynchronizationContext.Current;
            if ((_syncContext == null)) {
                _syncContext = new SynchronizationContext();
            }
        }
        
        /// <summary>
        /// The publisher's dictionary holds a strong reference to this object while it is
        /// subscribed, so this finalizer does not run while the subscription is active.
        /// </summary>
        ~TraceSubscriber() {
            if (IsSubscribed) {
                StopSubscription();
            }
        }
        
        public bool IsSubscribed {
            get {
                return (mPublisher != null);
            }
        }
        
        public void StartSubscription() {
            mPublisher = TracePublisher.LocalInstance;
            mPublisher.Subscribe(Id, this);
        }
        
        public void StopSubscription() {
            if ((mPublisher == null)) {
                return;
            }
            mPublisher.Unsubscribe(Id);
            mPublisher = null;
        }
        
        public void OnPublish(TraceMessage pTraceMessage) {
            SendOrPostCallback oCallback = null;
            EventHandler<PublishEventArgs> oPublish = Publish;
            if ((oPublish != null)) {
                if ((oCallback == null)) {
                    // oCallback is always null at this point, so a new delegate is built for each
                    // message. The handler is captured before posting, so handlers added later
                    // miss this message.
                    oCallback = ((args => oPublish(this, ((PublishEventArgs)(args)))));
                }
                _syncContext.Post(oCallback, new PublishEventArgs(pTraceMessage));
            }
        }
        
        private Guid Id {
            get {
                return mSubscriberId;
            }
        }
        
        public event EventHandler<PublishEventArgs> Publish;
        
        #region Private Data Fields
        
        private ITracePublisher mPublisher;
        
        private Guid mSubscriberId = Guid.NewGuid();
        
        private SynchronizationContext _syncContext;
        #endregion
    }
    
    public class PublishEventArgs : EventArgs {
        internal PublishEventArgs(TraceMessage pMessage) {
            mTraceMessage = pMessage;
        }
        public TraceMessage TraceMessage {
            get {
                return mTraceMessage;
            }
        }
        private TraceMessage mTraceMessage;
    }

#if SILVERLIGHT // the desktop class of this name is in 029
    /// <summary>
    /// Writes to the Debugger or NUnit window on any call type.
    /// </summary>
    /// <include file='../Doc/Code.xml' path='Code/Tracing/ConsoleLogger/Class/*' />
    public class ConsoleLogger : ITraceLogger {
        
        /// <include file='../Doc/Code.xml' path='Code/Tracing/ConsoleLogger.IsSingleThreaded/*' />
        public bool IsSingleThreaded {
            get {
                return false;
            }
        }
        
        /// <include file='../Doc/Code.xml' path='Code/Tracing/ConsoleLogger.Log/*' />
        public void Log(object message) {
            Console.WriteLine(message);
        }
    }
    
#endif
    /// <include file='../Doc/Code.xml' path='Code/Tracing/NullLogger/Class/*' />
    public class NullLogger : ITraceLogger {
        
        /// <include file='../Doc/Code.xml' path='Code/Tracing/NullLogger.IsSingleThreaded/*' />
        public bool IsSingleThreaded {
            get {
                return false;
            }
        }
        
        /// <include file='../Doc/Code.xml' path='Code/Tracing/NullLogger.Log/*' />
        public void Log(object message) {
        }
    }
}
