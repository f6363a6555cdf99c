/*
 * Asks for either a WSDL URL or an unused existing web reference. Once that URL yields at least
 * one service, it closes with OK and exposes the service URL, a folder name and the WCF choice.
 * InitializeData fills the reference list and the defaults. The Add button, Enter in the URL box
 * and a double-click on a reference all lead into FindWebService, which does the lookup and closes
 * the dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using FensaFen.Util;





namespace FensaFen.DevTools.Orm {
  public partial class AddWebServiceDialog : Form {

    public AddWebServiceDialog() {
      InitializeComponent();
      InitializeEvents();
    }

    public void InitializeData(OrmRoot pRoot, MetaDataSource pDataSource) {

      // The Wsdl setter only fills the URL box, while its getter reads back the URL of the found
      // service, so the getter stays empty until a lookup succeeds.
      Wsdl = pDataSource.ConnectionString;
      mExistingWebReferences = OrmHelper.Instance.Generator.FindUnusedWebReferences(pRoot);
      mWebRefListBox.DataSource = new List<String>(mExistingWebReferences.Keys);
      // With no unused references, the reference choice is disabled and the reference name and WCF
      // option are prefilled from the data source.
      if (mExistingWebReferences.Count == 0) {
        mWebRefRadioButton.Enabled = false;
        mWebRefListBox.Enabled = false;
        mReferenceNameTextBox.Text = pDataSource.WebServiceFolder;
        mWcfCheckBox.Checked = pDataSource.ProxyType == ServiceProxyType.WcfServiceReference;
      }
      // disable WCF if not installed.
      mWcfCheckBox.Enabled = InternalFns.IsNet30Installed();
    }

    public String Wsdl {
      get {
        if (mSelectedService == null)
          return string.Empty;

        return mSelectedService.Url;
      }
      set {
        mUrlTextBox.Text = value;
      }
    }

    public string WebFolder {
      get {
        return mWebRefFolderName;
      }
    }

    public bool UseWcf {
      get {
        return mWcfCheckBox.Checked;
      }
    }

    private void InitializeEvents () {
      mUrlTextBox.KeyDown += UrlTextBox_KeyDownHandler;
      mWebRefListBox.DoubleClick += WebRefListBox_DoubleClickHandler;
      mAddButton.Click += AddButton_ClickHandler;
      mUrlRadioButton.CheckedChanged += RadioButton_CheckedChangedHandler;
    }

    private void RadioButton_CheckedChangedHandler (object sender, EventArgs e) {
      // The reference name and WCF options apply only in URL mode, so the group is enabled only
      // while that radio button is checked.
      mOptionsGroupBox.Enabled = mUrlRadioButton.Checked;
    }

    private void AddButton_ClickHandler (object sender, EventArgs e) {
      string pUrl;
      if (mUrlRadioButton.Checked)
        pUrl = Convert.ToString(mUrlTextBox.Text);
      else
        pUrl = GetSelectedWebReference();
      FindWebService(pUrl);
    }

    private void UrlTextBox_KeyDownHandler (object sender, KeyEventArgs e) {
      if (e.KeyCode == Keys.Return) {
        FindWebService(mUrlTextBox.Text);
      }
    }

    private void WebRefListBox_DoubleClickHandler (object sender, EventArgs e) {
      FindWebService(GetSelectedWebReference());
    }
      
    private string GetSelectedWebReference() {
      if (mWebRefListBox.SelectedItem == null)
        return string.Empty;

      // Picking a reference also sets the folder name to that reference's key, and FindWebService
      // then keeps it instead of the typed reference name.
      mWebRefFolderName = mWebRefListBox.SelectedItem.ToString();
      return mExistingWebReferences[mWebRefFolderName];
    }

    private void FindWebService(string pUrl) {
      if (pUrl.Length == 0) {
        MessageBox.Show(this, "Please enter the URL to the service description document.",
                        "Add Service Error");
        return;
      }
      try {
        // get all the services from this wsdl, but we'll only use the first one.
        IList<WsSchemaProvider.ServiceInfo> services = WsSchemaProvider.GetServices(pUrl);
        // Only the first service is used. An empty service list leaves the dialog open with no
        // message, and a lookup error is shown while the dialog also stays open.
        if (services.Count > 0) {
          mSelectedService = services[0];
          if (string.IsNullOrEmpty(mWebRefFolderName))
            mWebRefFolderName = mReferenceNameTextBox.Text.Trim();
          
          DialogResult = DialogResult.OK;
          Close();
        }
      } catch (Exception pException) {
        MessageBox.Show(this, pException.Message,
          "Add Service Error");
      }
    }

    private Dictionary<string, string> mExistingWebReferences;
    private WsSchemaProvider.ServiceInfo mSelectedService;
    private string mWebRefFolderName = string.Empty;
  }
}
