namespace FensaFen.Persistence.Server
{
    #region Using directives

    using System;
    using System.Data;
    using FensaFen.Util;

    #endregion Using directives

    /// <summary>
    /// Interface implemented by classes that serve as providers of an <see cref="IDataAdapter" /> implmentation
    /// for use by a <see cref="PersistenceManager" />.
    /// </summary>
    public interface IAdapterProvider
    {
        /// <summary>
        /// An array of Type[] containing the EntityTable/RowType implementations supported by this
        /// adapter provider implementation.
        /// </summary>
        Type[] SupportedEntityTypes { get; }

        /// <summary>
        /// The .NET Type of <see cref="EntityRow" /> associated with this provider.
        /// </summary>
        /// 
        /// <remarks>
        /// Can only be set once. Is <c>null</c> if the adapter supports multiple Entity
        /// types.
        /// </remarks>
        Type EntityType { get; }

        /// <summary>
        /// The .NET  <see cref="IDataAdapter" /> implementation retrieved by this provider. 
        /// </summary>
        IDataAdapter DataAdapter { get; }

        /// <summary>
        /// The original source dataTable for this provider.
        /// </summary>
        DataTable TemplateDataTable { get; }

        /// <summary>
        /// This method gives the adapter opportunity to intialize itself to work with the specified EntityType.
        /// </summary>
        /// <param name="pEntityType">The .NET Type of <see cref="EntityRow" /> to associate with this provider.</param>
        /// <param name="pDataSourceKey">The <see cref="IDataSourceKey" /> to use, if applicable.</param>
        void Initialize (Type pEntityType, IDataSourceKey pDataSourceKey);

        /// <summary>
        /// Called after a Save operation to refetch surrogate/auto-generated key information
        /// into newly added rows, as well as out-of-band persistent metadata.
        /// </summary>
        /// <param name="pAdapter">The IDataAdapter implementation.</param>
        /// <param name="pSourceTable">The source changes, just the newly added rows.</param>
        /// <param name="pDestTable">The destination table, post-save changes and rejected changes</param>
        void Refetch (IDataAdapter pAdapter, DataTable pSourceTable, DataTable pDestTable);
    }
}
