using System.ComponentModel.Composition;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Linq;
using System.Linq;


namespace FensaFen.EntityModel {
  /// <summary>
  /// Provides the FensaFen EntityModel framework for persisting .NET objects through data sources such as SQL
  /// Server or custom persistence providers. Entities can be written declaratively or prepared in the designer then
  /// written to the data source, returned from a query, or can be initialized from data in the data
  /// source using an EntityManager.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The <see cref="EntityManager"/> is a container class that manages a specific set of 
  /// entity objects within the .NET framework. It provides all the required infrastructure to persist those objects
  /// with the data source, including the ability to query for entities; track changes as they are
  /// being made; and save all changes to that source.
  /// </para>
  /// <para>
  /// Most application will not need to derive from <see cref="EntityServiceApplication"/> as that class
  /// plugs into the MEF composition model and will pick up custom implementations if they are properly decorated.
  /// </para>
  /// </remarks>
  [SuppressMessage("Microsoft.Performance", "CA1812")]
  public class NamespaceDoc {}
}
