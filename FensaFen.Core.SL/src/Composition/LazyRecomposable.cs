/*
 * Wraps a Lazy<T> that is rebuilt whenever CompositionHost raises Recomposed, so the next read of
 * Value runs the factory again against the recomposed parts. The handler is added in the
 * constructor and removed in the finalizer.
 */
using System;

namespace FensaFen.Core.Composition
{
  internal class LazyRecomposable<T>
  {
    public LazyRecomposable(Func<T> valueFactory)
    {
      _valueFactory = valueFactory;
      _lazyThing = new System.Lazy<T>(valueFactory);
      CompositionHost.Recomposed += CompositionHost_Recomposed;

    }
    ~LazyRecomposable()
    {
      CompositionHost.Recomposed -= CompositionHost_Recomposed;
    }

    void CompositionHost_Recomposed(object sender, EventArgs e)
    {
      // Replacing the Lazy discards the cached value, and a read already holding the old one
      // finishes on it.
      _lazyThing = new System.Lazy<T>(_valueFactory);
    }

    public T Value { get { return _lazyThing.Value; } }


    System.Lazy<T> _lazyThing;
    Func<T> _valueFactory;
  }
}
