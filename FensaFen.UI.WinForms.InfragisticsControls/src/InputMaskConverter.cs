namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.UI;

using Infragistics.Win;
using Infragistics.Win.UltraWinMaskedEdit;
using Infragistics.Win.UltraWinEditors;

	/// <summary>
	/// A data conversion class for numerics based on the <see cref="Infragistics.Win.EditorWithText|Infragistics.Win.EditorWithText"/> controls.
	/// </summary>
	[TypeConverterAttribute(typeof(ConverterTypeConverter))]
	public class InputMaskConverter : DataConverter {
		/// <summary>
		/// Format string handed to ToString when formatting and chosen per data type by
		/// GetDefaultFormat.
		/// </summary>
		private string mInputMask;
		private NumericType mNumericType;
		private Infragistics.Win.UltraWinMaskedEdit.MaskMode mMaskDataMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;
		private Infragistics.Win.UltraWinMaskedEdit.MaskMode mMaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;
		private Infragistics.Win.UltraWinMaskedEdit.MaskMode mMaskClipMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;

		/// <summary>
		/// The shorter constructors default to ReadWrite, the data type's default format and
		/// NumericType.Integer.
		/// </summary>
		public InputMaskConverter(Type pDataType)
		: this(pDataType, Editability.Optional, GetDefaultFormat(pDataType), NumericType.Integer) {
		}

		public InputMaskConverter(Type pDataType, Editability pEditability)
		: this(pDataType, pEditability, GetDefaultFormat(pDataType), NumericType.Integer) {
		}

		public InputMaskConverter(Type pDataType, Editability pEditability, String pInputMask)
		: this(pDataType, pEditability, pInputMask, NumericType.Integer) {
		}

		public InputMaskConverter(Type pDataType, String pInputMask)
		: this(pDataType, Editability.Optional, pInputMask, NumericType.Integer) {
		}

		public InputMaskConverter(Type pDataType, Editability pEditability, String pInputMask, NumericType pNumericType)
		: base(pDataType, pEditability) {
			if (pDataType == null) {
				// The check runs after the base constructor, which has already received the null
				// type.
				throw new ArgumentNullException("DataType may not be null");
			}

			mInputMask = pInputMask;
			mNumericType = pNumericType;
		}

		/// <summary>
		/// Gets or sets a string that specifies the input mask to be used by the masked edit control.
		/// </summary>
		[Description("Format string used to format the number.")]
		[DefaultValue("D")]
		public String InputMask {
			get { return mInputMask; }
			set {
				// Setting the same value raises no PropertyChanged.
				if (mInputMask == value) {
					return;
				} else {
					mInputMask = value;
					OnPropertyChanged("InputMask");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value that determines how cell values for a column will be stored by the data source when data masking is enabled.
		/// </summary>
		[Description("Gets or sets a value that determines how cell values for a column will be stored by the data source when data masking is enabled.")]
		[DefaultValue("Infragistics.Win.UltraWinMaskedEdit.MaskMode.Raw")]
		public Infragistics.Win.UltraWinMaskedEdit.MaskMode MaskDataMode {
			get { return mMaskDataMode; }
			set {
				if (mMaskDataMode == value) {
					return;
				} else {
					mMaskDataMode = value;
					OnPropertyChanged("MaskDataMode");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value that determines cell values will be displayed when the cells are not in edit mode and data masking is enabled.
		/// </summary>
		[Description("Gets or sets a value that determines cell values will be displayed when the cells are not in edit mode and data masking is enabled.")]
		[DefaultValue("Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals")]
		public Infragistics.Win.UltraWinMaskedEdit.MaskMode MaskDisplayMode {
			get { return mMaskDisplayMode; }
			set {
				if (mMaskDisplayMode == value) {
					return;
				} else {
					mMaskDisplayMode = value;
					OnPropertyChanged("MaskDisplayMode");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value that determines how cell values for a column will be copied to the clipboard when data masking is in enabled.
		/// </summary>
		[Description("Gets or sets a value that determines how cell values for a column will be copied to the clipboard when data masking is in enabled.")]
		[DefaultValue("Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals")]
		public Infragistics.Win.UltraWinMaskedEdit.MaskMode MaskClipMode {
			get { return mMaskClipMode; }
			set {
				if (mMaskClipMode == value) {
					return;
				} else {
					mMaskClipMode = value;
					OnPropertyChanged("MaskClipMode");
				}
			}
		}

		/// <summary>
		/// Numeric Type for a masked input numeric type editor.
		/// </summary>
		[Description("Numeric Type for a masked input numeric type editor.")]
		[DefaultValue("Infragistics.Win.UltraWinEditors.NumericType.Integer")]
		public NumericType NumericType {
			get { return mNumericType; }
			set {
				if (mNumericType == value) { return; } else {
					mNumericType = value;
					OnPropertyChanged("NumericType");
				}
			}
		}

		protected override Object ParseCore(Type pDesiredType, Object pValue) {
			// Text is parsed by data type only when the input is a non-null string and the target
			// is not string; every other case goes to the base parser.
			if ((pDesiredType == typeof(String)) || !(pValue is String) || DataConverter.IsNull(pValue)) {
				return base.ParseCore(pDesiredType, pValue);
			}
			// The required-field check runs on the untrimmed string, before it is trimmed.
			base.ValidateRequiredField(pValue);
			String str = ((String)pValue).Trim();
			// The converter's own data type decides the parse, not pDesiredType.
			return Parse(str, mDataType, mInputMask);
		}

		protected override Object FormatCore(Type pDesiredType, Object pValue) {
			// Only non-null values formatted to string use the mask; every other case goes to the
			// base formatter.
			if ((pDesiredType != typeof(String)) || DataConverter.IsNull(pValue)) {
				return base.FormatCore(pDesiredType, pValue);
			}
			return Format(pValue, mDataType, mInputMask);
		}

		public override void InitializeFrom(PropertyDescriptor pDescriptor) {
			base.InitializeFrom(pDescriptor);
			// The mask is reset from the data type every time, so a mask set earlier is
			// overwritten.
			InputMask = GetDefaultFormat(DataType);
		}

		/// <summary>
		/// pInputMask is ignored here, so parsing does not depend on the mask.
		/// </summary>
		protected static Object Parse(String pValue, Type pDataType, String pInputMask) {
			var numberStyle = System.Globalization.NumberStyles.Number;
			if (pDataType == typeof(Int32)) {
				return Int32.Parse(pValue, numberStyle);
			} else if (pDataType == typeof(Byte)) {
				return Byte.Parse(pValue, numberStyle);
			} else if (pDataType == typeof(SByte)) {
				return SByte.Parse(pValue, numberStyle);
			} else if (pDataType == typeof(Int16)) {
				return Int16.Parse(pValue, numberStyle);
			} else if (pDataType == typeof(Int64)) {
				return Int64.Parse(pValue, numberStyle);
			} else if (pDataType == typeof(Double)) {
				// For floating and decimal types every "$" is stripped first, so "$1,234.50"
				// parses as 1234.5; the integer types get no such stripping.
				return Double.Parse(pValue.Replace("$", ""), numberStyle);
			} else if (pDataType == typeof(Decimal)) {
				return Decimal.Parse(pValue.Replace("$", ""), numberStyle);
			} else if (pDataType == typeof(Single)) {
				return Single.Parse(pValue.Replace("$", ""), numberStyle);
			} else if (pDataType == typeof(DateTime)) {
				return DateTime.Parse(pValue);
			}
			// Char and String have default masks but are not parsed here, so they end in this
			// exception.
			throw new ConverterException("Unknown datatype: {0}", pDataType);
		}

		/// <summary>
		/// The unboxing casts throw InvalidCastException when the value's runtime type differs from
		/// pDataType, for example an Int64 boxed for an Int32 column.
		/// </summary>
		protected static String Format(Object pValue, Type pDataType, String pInputMask) {
			if (pDataType == typeof(Int32)) {
				return ((Int32)pValue).ToString(pInputMask);
			} else if (pDataType == typeof(Byte)) {
				return ((Byte)pValue).ToString(pInputMask);
			} else if (pDataType == typeof(SByte)) {
				return ((SByte)pValue).ToString(pInputMask);
			} else if (pDataType == typeof(Int16)) {
				return ((Int16)pValue).ToString(pInputMask);
			} else if (pDataType == typeof(Int64)) {
				return ((Int64)pValue).ToString(pInputMask);
			} else if (pDataType == typeof(Double)) {
				return ((Double)pValue).ToString(pInputMask);
			} else if (pDataType == typeof(Decimal)) {
				return ((Decimal)pValue).ToString(pInputMask);
			} else if (pDataType == typeof(Single)) {
				return ((Single)pValue).ToString(pInputMask);
			} else if (pDataType == typeof(DateTime)) {
				return ((DateTime)pValue).ToString(pInputMask);
			}
			// Char and String also end here even though GetDefaultFormat gives them a mask.
			throw new ConverterException("Unable to format datatype '{0}'", pDataType);
		}

		protected static String GetDefaultFormat(Type pDataType) {
			if (pDataType == typeof(Char)) {
				return "a";
			} else if (pDataType == typeof(Byte)) {
				return "##0";
			} else if (pDataType == typeof(SByte)) {
				return "##0";
			} else if (pDataType == typeof(Int16)) {
				// The trailing "0" placeholder makes a zero format as "0", and values longer than
				// the pattern still print all their digits: 1234567 under "#,##0" gives
				// "1,234,567".
				return "#,##0";
			} else if (pDataType == typeof(Int32)) {
				return "###,###,##0";
			} else if (pDataType == typeof(Int64)) {
				return "###,###,###,###,###,##0";
			} else if (pDataType == typeof(Decimal)) {
				return "###,###,###,###,###,##0.####";
			} else if (pDataType == typeof(Double)) {
				return "###,###,###,###,###,##0.####";
			} else if (pDataType == typeof(Single)) {
				return "###,###,##0.##";
			} else if (pDataType == typeof(DateTime)) {
				// In .NET format strings "MM" means month and "mm" means minutes.
				return "MM/dd/yyyy";
			} else if (pDataType == typeof(String)) {
				return "a";
			} else {
				// Types not listed get an empty mask, which ToString treats as the general format.
				return "";
			}
		}
	}
}
