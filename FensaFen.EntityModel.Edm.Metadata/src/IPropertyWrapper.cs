namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// A light version of IMetadataWrapper for DesignTime/BuildTime scenarios.
  /// Additional properties are exposed specifically for the Designer but are not
  /// present in FensaFen.EntityModel.Metadata.IPropertyWrapper
  /// </summary>
  public interface IPropertyWrapper
    {
    /// <summary>
    /// Name of the underlying NavPropMetadata or PropertyMetadata object.
    /// </summary>
    string Name { get; }      
    /// <summary>
    /// Returns parent MetadataWrapper for this PropertyWrapper
    /// </summary>
    BaseMetadataWrapper Parent { get; }
    /// <summary>
    /// A set of attributes NOT to generate. 
    /// </summary>
    AttributeType AttributesToSuppress { get; set; }
    }
}
