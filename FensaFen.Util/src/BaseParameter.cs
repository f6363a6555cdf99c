using System;
using System.Data;

namespace FensaFen.Util {
  /// <summary>
  /// A custom <see cref="IDataParameter"/> implementation containing additional functionality.
  /// </summary>
  /// <remarks>This class is marked <see cref="SerializableAttribute"/>, so it may
  /// be marshaled by value when sent across a remoting boundry.</remarks>
  [Serializable]
  public abstract class BaseParameter : IDataParameter {
 
    /// <summary>
    /// Creates a new instance of <see cref="BaseParameter"/>.
    /// </summary>
    protected BaseParameter() {
    }

    #region Public Properties

    /// <summary>
    /// Gets or sets the name of the parameter.
    /// </summary>
    /// <value>The name of the parameter to map.</value>
    public string ParameterName {
      // Setters store the value as given, with no validation.
      get { return mName; }
      set { mName = value; }
    }

    /// <summary>
    /// Gets or sets the <see cref="IDataParameter"/> <see cref="System.Data.DbType"/> of the
    /// parameter.
    /// </summary>
    /// <value>One of the <b>System.Data.DbType</b> values.</value>
    public DbType DbType {
      // Until set, DbType, Direction and SourceVersion hold their enum's zero value.
      get { return mDbType; }
      set { mDbType = value; }
    }

    /// <summary>
    /// Gets or sets a flag indicating whether the parameter accepts null values.
    /// </summary>
    /// <value><see langword="true"/> if null values are accepted; otherwise, <see langword="false"/>.</value>
    public bool IsNullable {
      // Only stored; nothing in this class checks Value against it.
      get { return mIsNullable; }
      set { mIsNullable = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the parameter is input-only, output-only, bidirectional,
    /// or a stored procedure return value parameter.
    /// </summary>
    /// <value>One of the <b>ParameterDirection</b> values.</value>
    public ParameterDirection Direction {
      get { return mDirection; }
      set { mDirection = value; }
    }

    /// <summary>
    /// Gets or sets the value of the parameter.
    /// </summary>
    /// <value>An <see cref="Object"/> that is the value of the parameter. The default value
    /// is <see langword="null"/>.</value>
    public object Value {
      // Because the class is [Serializable], the object stored here must itself be serializable
      // for the parameter to be marshaled by value.
      get { return mValue; }
      set { mValue = value; }
    }

    /// <summary>
    /// Gets or sets the name of the source column that is mapped to the <see cref="DataSet"/>
    /// and used for loading or returning the <see cref="Value"/>.
    /// </summary>
    /// <value>The name of the source column.</value>
    public string SourceColumn {
      get { return mSourceColumn; }
      set { mSourceColumn = value; }
    }

    /// <summary>
    /// Gets or sets the <see cref="DataRowVersion"/> to use when loading <see cref="Value"/>.
    /// </summary>
    /// <value>One of the <b>DataRowVersion</b> values.</value>
    public DataRowVersion SourceVersion {
      get { return mSourceVersion; }
      set { mSourceVersion = value; }
    }

    /// <summary>
    /// Returns the name of this parameter.
    /// </summary>
    /// <returns>The name of the parameter.</returns>
    public override string ToString() {
      // Returns null when no name has been set.
      return ParameterName;
    }

    #endregion

    /// <summary>
    /// Every field is serialized with the instance, so a field added here must be of a serializable
    /// type or be marked [NonSerialized].
    /// </summary>
    private string mName;
    private DbType mDbType;
    private bool mIsNullable;
    private ParameterDirection mDirection;
    private string mSourceColumn;
    private DataRowVersion mSourceVersion;
    private object mValue;

  }

}
