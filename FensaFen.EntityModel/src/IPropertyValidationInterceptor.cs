namespace FensaFen.EntityModel {

    /// <summary>
    /// Per-property validation hook. Returning false before a set means the value should not be
    /// applied.
    /// </summary>
    public interface IPropertyValidationInterceptor {
        /// <summary>
        /// Whether a property to be updated should be updated at all.
        /// </summary>
        bool ValidatePropertyBeforeSet(EntityProperty property, object newValue);

        /// <summary>
        /// Executed after property value being set.
        /// </summary>
        void ValidatePropertyAfterSet(EntityProperty property, object newValue);
    }

}
