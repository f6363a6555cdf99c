namespace FensaFen.EntityModel {
    /// <summary>
	/// Contract to produce an <see cref="IEntityQuery"/>.
	/// <para>
	/// Used as a serializable surrogate for a query.
	/// </para>
	/// </summary>
    /// <seealso cref="IEntityQuery"/>
    /// <seealso cref="IEntityScalarQuery"/>
    public interface IEntityQuerySurrogate {
        /// <summary>
        /// Produces an <see cref="IEntityQuery"/> based on the state present in this instance.
        /// </summary>
        IEntityQuery ToIEntityQuery();
    }
}
