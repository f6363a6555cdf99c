namespace FensaFen.Core.Configuration {
    /// <summary>
    /// Simple implementation of the <see cref="INamedElement" /> interface.
    /// </summary>
    public class SimpleElement : INamedElement {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SimpleElement() {}

        /// <summary>
        /// Constructs a new <see cref="SimpleElement"/> initialized with a specific name.
        /// </summary>
        public SimpleElement(string name) {
            // The name is not checked, so null or empty names are kept as given.
            Name = name;
        }

        /// <summary>
        /// Implicit conversion from a string to a <see cref="SimpleElement"/> instance.
        /// </summary>
        public static implicit operator SimpleElement(string s) {
            // A null string still yields a new element, with a null Name, never a null reference.
            return new SimpleElement(s);
        }

        /// <summary>
        /// Implicit conversion from a <see cref="SimpleElement"/> instance to a string.
        /// </summary>
        public static implicit operator string(SimpleElement nc) {
            // A null element throws NullReferenceException here rather than converting to a null
            // string.
            return nc.Name;
        }

        /// <summary>
        /// Element name.
        /// </summary>
        [System.ComponentModel.Description("Name"), System.Xml.Serialization.XmlAttribute("name")]
        public string Name { get; set; }

        /// <inheritdoc />
        public override string ToString() {
            // Returns null when Name was never set, as after the default constructor.
            return Name;
        }
    }
}
