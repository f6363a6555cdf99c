namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Saves the entities of one data source key; exported as a MEF part, the real one
  /// (<see cref="EdmSaveExecutor"/>) and the fake one (<see cref="EdmSaveExecutorFake"/>)
  /// told apart by their "IsFake" metadata.
  /// </summary>
  public interface IEdmSaveExecutor {
    void Save(DataSourceResolver dataSourceResolver, IDataSourceKey dsKey, SaveWorkState workState);
  }
}
