namespace FensaFen.Verification {
    /// <summary>
    ///   Strongly-typed and parameterized string resources.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class VerifierErrorsResource {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal VerifierErrorsResource() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FensaFen.Verification.VerifierErrorsResource", typeof(VerifierErrorsResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to and.
        /// </summary>
        internal static string VerifierAnd {
            get {
                return ResourceManager.GetString("VerifierAnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Length must be between {0} and {1}.
        /// </summary>
        internal static string VerifierBetween {
            get {
                return ResourceManager.GetString("VerifierBetween", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date must be between {0} and {1}.
        /// </summary>
        internal static string VerifierBetweenDate {
            get {
                return ResourceManager.GetString("VerifierBetweenDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value must be between &apos;{0}&apos; and &apos;{1}&apos;.
        /// </summary>
        internal static string VerifierBetweenStringLength {
            get {
                return ResourceManager.GetString("VerifierBetweenStringLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value may only be one of following: {0}.
        /// </summary>
        internal static string VerifierInList {
            get {
                return ResourceManager.GetString("VerifierInList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date cannot be later than {0}.
        /// </summary>
        internal static string VerifierMaxDate {
            get {
                return ResourceManager.GetString("VerifierMaxDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date must be earlier than {0}.
        /// </summary>
        internal static string VerifierMaxDateExclusive {
            get {
                return ResourceManager.GetString("VerifierMaxDateExclusive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Length must not exceed {0}.
        /// </summary>
        internal static string VerifierMaxStringLength {
            get {
                return ResourceManager.GetString("VerifierMaxStringLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value cannot exceed {0}.
        /// </summary>
        internal static string VerifierMaxValue {
            get {
                return ResourceManager.GetString("VerifierMaxValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value must be less than {0}.
        /// </summary>
        internal static string VerifierMaxValueExclusive {
            get {
                return ResourceManager.GetString("VerifierMaxValueExclusive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date must not be earlier than {0}.
        /// </summary>
        internal static string VerifierMinDate {
            get {
                return ResourceManager.GetString("VerifierMinDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date must be later than {0}.
        /// </summary>
        internal static string VerifierMinDateExclusive {
            get {
                return ResourceManager.GetString("VerifierMinDateExclusive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Length must not be less than {0}.
        /// </summary>
        internal static string VerifierMinStringLength {
            get {
                return ResourceManager.GetString("VerifierMinStringLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value cannot be less than {0}.
        /// </summary>
        internal static string VerifierMinValue {
            get {
                return ResourceManager.GetString("VerifierMinValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value must be greater than {0}.
        /// </summary>
        internal static string VerifierMinValueExclusive {
            get {
                return ResourceManager.GetString("VerifierMinValueExclusive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value is not required..
        /// </summary>
        internal static string VerifierNotRequired {
            get {
                return ResourceManager.GetString("VerifierNotRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value is required..
        /// </summary>
        internal static string VerifierRequired {
            get {
                return ResourceManager.GetString("VerifierRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data is valid..
        /// </summary>
        internal static string VerifierValid {
            get {
                return ResourceManager.GetString("VerifierValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value does not match the required pattern..
        /// </summary>
        internal static string VerifierValidPattern {
            get {
                return ResourceManager.GetString("VerifierValidPattern", resourceCulture);
            }
        }
    }
}
