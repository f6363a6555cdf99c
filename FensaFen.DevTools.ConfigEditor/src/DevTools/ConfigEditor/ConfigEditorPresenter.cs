/*
 * Holds the configuration being edited and exposes its state as bindable dependency properties:
 * the serialized XML, the window title, and whether a file name and a configuration are present.
 * Every assignment to the private IbConfig property updates HasConfig, re-serializes into Xml and
 * resets the before-image. As a result, Open and Close leave the document looking unmodified.
 * IsModified compares that before-image with a fresh serialization, and Save captures it again
 * after writing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using FensaFen.Core.Configuration;
using System.Configuration;
using FensaFen.Core.Configuration.Extensions;
using FensaFen.Core;

namespace FensaFen.DevTools.ConfigEditor {
    public class ConfigEditorPresenter : DependencyObject {

        public static readonly DependencyProperty XmlProperty = 
            DependencyProperty.Register("Xml", typeof(string), typeof(ConfigEditorPresenter), new PropertyMetadata("No Xml Available"));
        public static readonly DependencyProperty TitleProperty = 
            DependencyProperty.Register("Title", typeof(string), typeof(ConfigEditorPresenter), new PropertyMetadata("DevForce Configuration Editor"));
        public static readonly DependencyProperty HasFileNameProperty =
            DependencyProperty.Register("HasFileName", typeof(bool), typeof(ConfigEditorPresenter));
        public static readonly DependencyProperty HasConfigProperty =
            DependencyProperty.Register("HasConfig", typeof(bool), typeof(ConfigEditorPresenter));

        #region Public

        public string FileName {
            get { return _fileName; }
            // Setting the name also updates HasFileName and rebuilds the title, so a null or empty
            // name gives the bare title.
            set {
                _fileName = value;
                this.HasFileName = ! string.IsNullOrEmpty(value);
                RefreshTitle();
            }
        }

        
        /// <summary>
        /// The before-image is cleared after the IbConfig setter has filled it, so a new
        /// configuration is compared against an empty string until its first save.
        /// </summary>
        public EditItem New() {
            IbConfig = FensaFen.Core.FensaFenConfig.CreateDefaultInstance();
            FileName = string.Empty;
            _beforeImage = string.Empty;
            return new EditItem(IbConfig);
        }

        /// <summary>
        /// FileName is set before loading, so the title shows the path even when deserialization
        /// returns null and a default instance loaded from that path is used instead. The collected
        /// load messages are not passed on.
        /// </summary>
        public EditItem Open(string fileName) {
            FileName = fileName;
            var loadMessages = new List<string>();
            IbConfig=ConfigHelper.DeserializeFromFile(fileName, loadMessages); 
            if (IbConfig == null) IbConfig = FensaFen.Core.FensaFenConfig.CreateDefaultInstanceLoadedFrom(fileName);
            return new EditItem(IbConfig);
        }

        /// <summary>
        /// A null argument saves under the current FileName; a non-null one saves there and becomes
        /// the new FileName.
        /// </summary>
        public void Save(string fileName) {
            if (IbConfig != null) {
                if (fileName != null) {
                    SaveCore(fileName);
                    FileName = fileName;
                }
                else {
                    SaveCore(this.FileName);
                }
                _beforeImage = RefreshXml();
            }
        }

        public bool IsModified {
            get {
                if (IbConfig == null) return false;
                string after = IbConfig.SerializeToString();
                // The comparison is case-sensitive on the full serialized text, so any difference
                // in that text counts as a modification.
                return String.Compare(_beforeImage, after, false) != 0;
            }
        }

        private void SaveCore(string fileName) {
            IbConfig.SerializeToFile(fileName, true);
        }

        public void Close() {
            IbConfig = null;
            FileName = null;
        }

        public void Exit() {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The property is registered without a default value, so it starts as false and the cast
        /// never yields null.
        /// </summary>
        public bool HasFileName {
            get { return (this.GetValue(HasFileNameProperty) as bool?).Value; }
            private set { this.SetValue(HasFileNameProperty, value); }
        }

        public bool HasConfig {
            get { return (this.GetValue(HasConfigProperty) as bool?).Value; }
            private set { this.SetValue(HasConfigProperty, value); }
        }
        
        public string Xml {
            get { return this.GetValue(XmlProperty) as string; }
            private set { this.SetValue(XmlProperty, value); }
        }

        public string RefreshXml(){
            if (IbConfig != null) {
                this.Xml = IbConfig.SerializeToString();
            }
            else {
                this.Xml = "No Xml available";
            }
            return Xml;
        }

        private void RefreshTitle() {
            string title = "DevForce Configuration Editor";
            // Example: a FileName of "app.config" gives "DevForce Configuration Editor -
            // app.config".
            if (!string.IsNullOrEmpty(this.FileName)) title = title + " - " + this.FileName;
            this.SetValue(TitleProperty, title);
        }
        #endregion
        #region Private

        /// <summary>
        /// Setting null, as Close does, clears HasConfig and puts the placeholder text into both
        /// Xml and the before-image.
        /// </summary>
        private FensaFenConfig IbConfig {
            get { return _ibConfig; }
            set {
                _ibConfig = value;
                HasConfig = (_ibConfig != null);
                _beforeImage = RefreshXml();
            }
        }

        private string _fileName;
        private FensaFenConfig _ibConfig;
        private string _beforeImage;

        
        #endregion
    }
}
