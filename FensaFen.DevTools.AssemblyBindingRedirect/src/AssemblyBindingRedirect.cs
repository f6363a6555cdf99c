using System;
using System.Collections.Generic;
using System.Xml;
using FensaFen.Util;
using System.IO;
using System.Configuration;
using System.Reflection;
using System.Windows.Forms;
using FensaFen.DevTools.Gac;
using FensaFen.UI.WinForms;

namespace FensaFen.DevTools.AssemblyBindingRedirect {
    /// <summary>
    /// This program can be used to add assembly binding redirecters to the machine.config.
    /// It's function is to make 3rd party assemblies, that are not the expected version for 
    /// FensaFen controls, compatible with FensaFen controls.
    /// 3rd party assembly version information is taken from the GAC and applied as newVersion for any binding redirect.
    /// </summary>
    public class AssemblyBindingRedirect {
        /// <summary>
        /// All state is static and filled lazily, so one run of Main performs one pass.
        /// </summary>
        private static bool msRunningInstallMode = false;
        private static bool msRunningSilently = false;

        private static List<AssemblyName> msInstalledAssemblies;
        private static List<string> msSupportedAssemblies;
        private static OrderedHashMap msAssemblyRedirectMap;
        private static FileInfo msBackupMachineConfigFile;
        private static XmlNamespaceManager msAsmNamespaceManager;

        private const string ASM_PREFIX = "asm";
        private const string ASM_NAMESPACE = "urn:schemas-microsoft-com:asm.v1";

	    #region Public

        #region Main
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main(string[] args){
            // Is program running as part of installer?
            if (args != null && args.Length>0) {
                // Only the first argument is read, and the comparison is case-sensitive. Any other
                // value leaves normal interactive mode.
                if (args[0].Equals("install")) msRunningInstallMode = true;
                else if (args[0].Equals("silent")) {
                    // Silent mode implies install mode, so the error dialog also shows the
                    // "Installation will continue" wording.
                    msRunningInstallMode = true;
                    msRunningSilently = true;
                }
                else msRunningInstallMode = false; //should already be false
            }
            
            //Make sure the user has the proper authority to  run this
            AuthHelper authHelper = AuthHelper.Instance;
            // In install mode an unauthorized run exits without any message, so an installer is
            // not blocked.
            if (!authHelper.IsAuthorized(AuthorizationRight.AssemblyBindingRedirect)) {
                if (!msRunningInstallMode) {
                    MessageBox.Show(
                        string.Format("Assembly Binding Redirect is not available for DevForce {0}", authHelper.AuthorizationCode),
                        "See Installation Guide",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }
                return; // abort
            }

            try {
                // Does current user have any version conflicts with 3rd party assemblies?
                if (UserHasVersionConflicts()) {

                    // Don't displays messages to user if program running silently
                    if (msRunningSilently) {
                        // In silent mode the config is changed without asking and no results
                        // dialog is shown.
                        UpdateMachineConfig();
                        return; // Abort
                    }

                    // Ask user if they want to be redirected
                    if (PromptUserToRedirect() == DialogResult.Yes) {
                        // Create binding redirects in machine.config
                        UpdateMachineConfig();

                        // Inform user what's been done
                        ShowResultsDialog();
                    } else {
                        MessageBox.Show(
                        "See the Installation Guide for instructions on how to manually redirect your assemblies.",
                        "See Installation Guide",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);

                    }

                }else if (!msRunningInstallMode){
                    // Don't display messages to user if program running as part of installer
                    // Telling the user there were no conflicts would just
                    // confuse them since this program uninstalls itself
                    // before the user interface loads.
                    MessageBox.Show(
                        "No version conflicts found.",
                        "Assembly Binding Redirect",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }
            } catch (Exception) {
                // Every exception ends here. This message box appears in every mode, including
                // silent.
                ShowErrorMessage("An error occurred while performing assembly binding redirection.");
            }
        }
        #endregion

        #region User Feedback
        private static DialogResult PromptUserToRedirect() {
            return AssemblyRedirectDialog.Show(
                 "DevForce has found one or more 3rd party assemblies (listed below) whose versions it \r\n" +
                 "does not directly support. These assemblies can be configured to work with DevForce \r\n" +
                 "by specifying, in your machine's machine.config file, binding redirectors from the \r\n" +
                 "supported version to the version installed on your machine. \r\n\r\n" +
                 "If you approve our creation of these binding redirectors, we will create a backup \r\n" +
                 "of your machine.config file before modifying it. \r\n\r\n" +
                 "Shall we create these binding redirectors in your machine.config file?",
                 "Version Conflict",
                 MessageBoxButtons.YesNo,
                 MessageBoxIcon.Question,
                AssemblyRedirectMap);
        }

        private static void ShowResultsDialog() {
            AssemblyRedirectDialog.Show(
                         "The binding redirectors listed below were added to the machine.config file. \r\n\r\n" +
                         "\r\n" +
                         "A backup of the machine.config was saved to: \r\n\r\n" +
                         msBackupMachineConfigFile.FullName,
                         "Assembly Binding Redirect",
                         MessageBoxButtons.OK,
                         MessageBoxIcon.Asterisk,
                         AssemblyRedirectMap);
        }

        private static void ShowErrorMessage(string pMsg) {

            string errMsg;
            // The install-mode text tells the user that setup goes on after this failure.
            if (msRunningInstallMode) {
                errMsg = string.Format("{0} \n\n Installation will continue. \n\n See the Installation Guide for instructions on how to manually redirect your assemblies.", pMsg);
            }else{
                errMsg = string.Format("{0} \n\n See the Installation Guide for instructions on how to manually redirect your assemblies.", pMsg);
            }

            MessageBox.Show(
                 errMsg,
                 "See Installation Guide",
                 MessageBoxButtons.OK,
                 MessageBoxIcon.Exclamation);
        }
        #endregion

        public static List<string> SupportedAssemblies {
            get {
                // The list is built on first access and cached. Later changes to the suites are
                // not reflected.
                if (msSupportedAssemblies == null) {
                    msSupportedAssemblies = new List<string>();
                    ControlSuite[] suites = ControlSuite.AllSuites;
                    // Start at 1 to avoid None
                    for (int i = 1; i < suites.Length; i++) {
                        msSupportedAssemblies.AddRange(suites[i].SupportedAssemblyNames);
                    }
                }

                return msSupportedAssemblies;
            }
        }

        public static List<AssemblyName> Installed3rdPartyAssemblies {
            get {
                if (msInstalledAssemblies == null) {
                    msInstalledAssemblies = new List<AssemblyName>();

                    // Find any 3rd party assemblies
                    msInstalledAssemblies.AddRange(GacFns.GetAssembliesStartingWith("DevExpress."));
                    msInstalledAssemblies.AddRange(GacFns.GetAssembliesStartingWith("Infragistics"));
                }

                return msInstalledAssemblies;
            }

        }       
	    #endregion
        #region Private

        public static OrderedHashMap AssemblyRedirectMap {
            get {
                if (msAssemblyRedirectMap == null) {
                    msAssemblyRedirectMap = new OrderedHashMap();
                }
                return msAssemblyRedirectMap;
            }
        }

        private static bool UserHasVersionConflicts() {
            bool versionConflictFound = false;

            ControlSuite[] controlSuites = ControlSuite.AllSuites;
            
            // Start at 1 to avoid None
            for (int i = 1; i < controlSuites.Length; i++) {
                ControlSuite controlSuite = controlSuites[i];

                foreach (string assemblyName in controlSuite.SupportedAssemblyNames) {

                    // Installed3rdPartyAssemblies is filled once from the GAC and cached for the
                    // rest of the run.
                    foreach (AssemblyName installedAssemblyName in Installed3rdPartyAssemblies) {

                        // If an assembly with same name as one of our supported assemblies, 
                        // but with a different version, was found.
                        if (installedAssemblyName.Name.Equals(assemblyName)) {

                            Version installedVersion = installedAssemblyName.Version;
                            Version supportedVersion = controlSuite.SupportedVersion;

                            if (!installedVersion.Equals(supportedVersion)) {
                                // Version conflict found.
                                versionConflictFound = true;

                                // Map old version to new
                                AssemblyRedirectMap.Add(installedAssemblyName, supportedVersion);
                            }
                        }
                    }
                }

            }

            return versionConflictFound;
        }

        private static void UpdateMachineConfig() {
            // The backup is written before the runtime section is changed, so a failed update
            // still leaves a copy of the earlier file. ShowResultsDialog reads the path stored
            // here.
            msBackupMachineConfigFile = BackupMachineConfiguration();
            UpdateRuntimeSection(AssemblyRedirectMap);
        }

        private static FileInfo BackupMachineConfiguration() {
            try {
                Configuration machineConfiguration = ConfigurationManager.OpenMachineConfiguration();
                // The timestamp is appended to the config path, giving a name of the form
                // machine.config.yyyy-MM-dd-hhmmss. A second backup in the same second would
                // target the same path.
                string backupTimestamp = DateTime.Now.ToString("yyyy-MM-dd-hhmmss");
                string backupMachineConfigFilePath = machineConfiguration.FilePath + "." + backupTimestamp;
                
                // A copy of the file itself: Mono's SaveAs writes nothing for a configuration
                // without changes.
                File.Copy(machineConfiguration.FilePath, backupMachineConfigFilePath);

                return new FileInfo(backupMachineConfigFilePath);
            } catch (ConfigurationErrorsException e) {
                // The original exception is kept as the inner exception. Main's catch turns it
                // into the generic error message.
                throw new ConfigurationErrorsException("Unable to backup machine.config", e);
            }
        }

        private static void UpdateRuntimeSection(OrderedHashMap pAssemblyRedirectMap) {
            try {
                Configuration machineConfig = ConfigurationManager.OpenMachineConfiguration();
                ConfigurationSection runtimeSection = machineConfig.GetSection("runtime");

                string runtimeSectionRawXml = runtimeSection.SectionInformation.GetRawXml();
                // Mono's machine.config declares the runtime section but holds no element for it.
                if (String.IsNullOrEmpty(runtimeSectionRawXml)) runtimeSectionRawXml = "<runtime />";

                TypedXmlDocument runtimeXmlDoc = new TypedXmlDocument();
                runtimeXmlDoc.LoadXml(runtimeSectionRawXml);

                // If we need to search for existing assembly binding redirects, 
                // create an namespace wrapper that can be used for the xpath search.
                msAsmNamespaceManager = CreateAsmNamespaceManager(runtimeXmlDoc);

                // Remove binding redirect entries to now obsolete, non-compatible key tokens.
                // This can happen if DevExpress install is repaired, upgraded, etc.
                CleanupObsoleteAssemblyRedirection(ref runtimeXmlDoc);

                // Add assembly redirection for current users 3rd party assemblies.
                AddAssemblyRedirection(ref runtimeXmlDoc);

                // The edited XML replaces the whole runtime element of the file, and the section is
                // then refreshed for this process. Mono's configuration system writes back neither
                // raw XML set on the runtime section (an IgnoreSection) nor an element the file did
                // not have, so the element is replaced in the file itself.
                XmlDocument machineXmlDoc = new XmlDocument();
                machineXmlDoc.PreserveWhitespace = true;
                machineXmlDoc.Load(machineConfig.FilePath);
                XmlNode oldRuntime = machineXmlDoc.DocumentElement.SelectSingleNode("runtime");
                XmlNode newRuntime = machineXmlDoc.ImportNode(runtimeXmlDoc.DocumentElement, true);
                if (oldRuntime != null) machineXmlDoc.DocumentElement.ReplaceChild(newRuntime, oldRuntime);
                else machineXmlDoc.DocumentElement.AppendChild(newRuntime);

                // Save and refresh config on disk
                machineXmlDoc.Save(machineConfig.FilePath);
                ConfigurationManager.RefreshSection("runtime");

            } catch (ConfigurationErrorsException e) {
                throw new ConfigurationErrorsException("Unable to update runtime section of machine.config", e);
            }
        }

        /// <summary>
        /// Find and remove assembly binding redirects entries whose KeyToken does not match any installed assembly.
        /// 
        /// Before:
        /// <dependentAssembly>
        ///     <assemblyIdentity name="DevExpress.XtraBars.v7.1" publicKeyToken="b88d1754d700e49a" culture="neutral" />
        ///     <bindingRedirect oldVersion="0.0.0.0-7.1.10.0" newVersion="7.1.10.0" />
        /// </dependentAssembly>
        ///     
        ///- Find <dependentAssembly/>s whose <assemblyIdentity/> belongs to one of our supported assemblies.
        ///- Remove <bindingRedirect/> entry if no installed assembly matches the newVersion.
        ///- Check that there is any <bindingRedirect/>s left in <dependentAssembly/>, otherwise remove it.
        /// 
        /// Suppose DevExpress has disapproved its v7.1.10 and replaced it with v7.1.10c, this code will remove any 
        /// previous assembly redirection to v7.1.10 since it will no longer match an installed assemly in the GAC.
        /// </summary>
        private static void CleanupObsoleteAssemblyRedirection(ref TypedXmlDocument pXmlDoc) {
            // Config elements are in the asm.v1 namespace, so every XPath step for them needs the
            // registered prefix. Unprefixed names would match nothing.
            string xpath = string.Format("/runtime/{0}:assemblyBinding", ASM_PREFIX);
            XmlElement assemblyBinding;
            // Without an <assemblyBinding> there are no redirects to clean up.
            // AddAssemblyRedirection creates the element later if it is needed.
            if (pXmlDoc.NodeExists(xpath, msAsmNamespaceManager)) {
                assemblyBinding = (XmlElement) pXmlDoc.SelectSingleNode(xpath, msAsmNamespaceManager);
            } else {
                return;
            }

            // Find all dependent assembly nodes belonging to our supported assemblies
            xpath = string.Format("/runtime//{0}:assemblyIdentity", ASM_PREFIX);
            // Whole <dependentAssembly> nodes may be removed from the document inside this loop,
            // so the node list is wrapped before iterating.
            foreach(XmlNode assemblyIdentity in new IterIsolate(pXmlDoc.SelectNodes(xpath, msAsmNamespaceManager))){

                XmlElement assemblyIdentityElement = assemblyIdentity as XmlElement;
		        if (IsSupportedAssembly(assemblyIdentityElement)) {

                    XmlNode dependentAssembly = assemblyIdentity.ParentNode;

                    // Remove any binding redirect that doesn't match any assemblyIdentity/KeyToken and VersionNumber
                    // pair in GAC.
                    RemoveObsoleteBindingRedirects(dependentAssembly as XmlElement, assemblyIdentityElement);

                    //Check that there are binding redirectors left, otherwise remove the <dependentAssembly />
                    xpath = string.Format("{0}:bindingRedirect", ASM_PREFIX);
                    // A <dependentAssembly> whose redirects were all removed would be left as an
                    // empty entry, so it is dropped here.
                    if (!XmlFns.NodeExists(dependentAssembly, xpath, msAsmNamespaceManager))
                        assemblyBinding.RemoveChild(dependentAssembly);
                } 

            }

            // Remove <assemblyBinding> if all <bindingRedirect> where obsolete.
            // Then <assemblyBinding> doesn't contain any <dependentAssemblies>.
            xpath = string.Format("{0}:dependentAssembly", ASM_PREFIX);
            // This runs after the loop, so it sees the final state. The element is removed only
            // when no <dependentAssembly> remains under it.
            if (!XmlFns.NodeExists(assemblyBinding, xpath, msAsmNamespaceManager))
                pXmlDoc.DocumentElement.RemoveChild(assemblyBinding);

        }

        private static bool IsSupportedAssembly(XmlElement pAssemblyIdentityElement) {
            string assemblyName = pAssemblyIdentityElement.GetAttribute("name");
            // Matching is by exact, case-sensitive name against SupportedAssemblies.
            return SupportedAssemblies.Contains(assemblyName);
        }

        private static void RemoveObsoleteBindingRedirects(XmlElement pDependentAssembly, XmlElement pAssemblyIdentity) {

            // Find all <bindingRedirect>s in specified <dependentAssembly>
            XmlNodeList bindingRedirectNodes = GetBindingRedirectNodes(pDependentAssembly);

            // <bindingRedirect> children are removed inside this loop, so the list is wrapped
            // before iterating.
            foreach (XmlNode bindingRedirectNode in new IterIsolate(bindingRedirectNodes)) {

                // Get version number in binding redirect
                string redirectVersion = (bindingRedirectNode as XmlElement).GetAttribute("newVersion");

                // Check if this redirect version matches any installed assembly.
                // If not, remove it.
                if (!AssemblyExistsInGAC(pAssemblyIdentity, redirectVersion)) {
                    // Removal is decided per redirect. Sibling redirects that still match an
                    // installed version are kept.
                    pDependentAssembly.RemoveChild(bindingRedirectNode);
                }
            }
        }

        private static bool AssemblyExistsInGAC(XmlElement pAssemblyIdentity, string pBindingRedirectVersion) {
            string name = pAssemblyIdentity.GetAttribute("name");
            string publicKeyToken = pAssemblyIdentity.GetAttribute("publicKeyToken");

            foreach (AssemblyName installedAssemblyName in Installed3rdPartyAssemblies) {
                // Name, full four-part version and public key token must all match. A redirect
                // whose newVersion names a version no longer in the GAC counts as obsolete, even
                // if the same name is still installed.
                if (installedAssemblyName.Name == name && 
                    installedAssemblyName.Version.ToString() == pBindingRedirectVersion && 
                    ByteArrayToHexString(installedAssemblyName.GetPublicKeyToken()) == publicKeyToken)
                    return true;
            }

            return false;
        }

        private static void AddAssemblyRedirection(ref TypedXmlDocument pXmlDoc) {
            string xpath;

            // Add <assemblyBinding> section if it doens't exist
            XmlElement documentElement = pXmlDoc.DocumentElement;
            XmlElement assemblyBinding;
            xpath = string.Format("/runtime/{0}:assemblyBinding", ASM_PREFIX);
            if (pXmlDoc.NodeExists(xpath, msAsmNamespaceManager)) {
                assemblyBinding = (XmlElement)pXmlDoc.SelectSingleNode(xpath, msAsmNamespaceManager);
            } else {
                // The new element is appended as the last child of <runtime>.
                assemblyBinding = (XmlElement) documentElement.AppendChild(CreateAssemblyBinding(pXmlDoc));
            }

            // Add <bindingRedirect> section
            foreach (AssemblyName installedAssemblyName in AssemblyRedirectMap.Keys) {

                // Does <dependentAssembly> element for specified assembly already exist in <assemblyBinding>
                xpath = string.Format("//{0}:assemblyIdentity[@name='{1}']", ASM_PREFIX, installedAssemblyName.Name);
                if (pXmlDoc.NodeExists(xpath, msAsmNamespaceManager)) {

                    // Assume one already exist, so add a <bindingRedirect> to it if it doesn't exist
                    XmlNode assemblyIdentity = (XmlElement) pXmlDoc.SelectSingleNode(xpath, msAsmNamespaceManager);
                    XmlElement dependentAssembly = assemblyIdentity.ParentNode as XmlElement;

                    // Add binding redirect unless its already exists.
                    if (!MatchingBindingRedirectFound(dependentAssembly, installedAssemblyName))
                        dependentAssembly.AppendChild(CreateBindingRedirect(pXmlDoc, installedAssemblyName));

                } else {
                    
                    // Since it doesn't exist, create a new <depependentAssembly> entry.
                    assemblyBinding.AppendChild(CreateDependentAssembly(pXmlDoc, installedAssemblyName));
                }

            }
        }

        private static XmlNamespaceManager CreateAsmNamespaceManager(TypedXmlDocument pXmlDoc) {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(pXmlDoc.NameTable);
            nsmgr.AddNamespace(ASM_PREFIX, ASM_NAMESPACE);
            return nsmgr;
        }

        #region XML Creation

        private static XmlElement CreateAssemblyBinding(TypedXmlDocument pXmlDoc) {
            XmlElement assemblyBinding = pXmlDoc.CreateElement("assemblyBinding", 
              msAsmNamespaceManager.LookupNamespace(ASM_PREFIX));
            // The attribute makes the namespace declaration appear explicitly when the element is
            // written back as raw XML.
            assemblyBinding.SetAttribute("xmlns", ASM_NAMESPACE);
            return assemblyBinding;
        }

        private static XmlElement CreateDependentAssembly(TypedXmlDocument pXmlDoc, AssemblyName pInstalledAssemblyName) {
            XmlElement dependentAssembly = pXmlDoc.CreateElement("dependentAssembly",
                msAsmNamespaceManager.LookupNamespace(ASM_PREFIX));
            dependentAssembly.AppendChild(CreateAssemblyIdentity(pXmlDoc, pInstalledAssemblyName));
            dependentAssembly.AppendChild(CreateBindingRedirect(pXmlDoc, pInstalledAssemblyName));

            return dependentAssembly;
        }

        private static XmlElement CreateAssemblyIdentity(TypedXmlDocument pXmlDoc, AssemblyName pInstalledAssemblyName) {
            XmlElement assemblyIdentity = pXmlDoc.CreateElement("assemblyIdentity",
                msAsmNamespaceManager.LookupNamespace(ASM_PREFIX));
            assemblyIdentity.SetAttribute("name", pInstalledAssemblyName.Name);
            assemblyIdentity.SetAttribute("publicKeyToken", ByteArrayToHexString(pInstalledAssemblyName.GetPublicKeyToken()));
            return assemblyIdentity;
        }

        private static XmlElement CreateBindingRedirect(TypedXmlDocument pXmlDoc, AssemblyName pInstalledAssemblyName) {
            XmlElement bindingRedirect = pXmlDoc.CreateElement("bindingRedirect",
                msAsmNamespaceManager.LookupNamespace(ASM_PREFIX));
            SetBindingRedirectAttributes(ref bindingRedirect, pInstalledAssemblyName);

            return bindingRedirect;
        }

        private static void SetBindingRedirectAttributes(ref XmlElement pBindingRedirect, AssemblyName pInstalledAssemblyName) {
            string newVersion = pInstalledAssemblyName.Version.ToString();
            string oldVersion = ((Version)AssemblyRedirectMap[pInstalledAssemblyName]).ToString();

            pBindingRedirect.SetAttribute("oldVersion", oldVersion);
            pBindingRedirect.SetAttribute("newVersion", newVersion);
        }
        #endregion


        private static bool MatchingBindingRedirectFound(XmlElement pDependentAssembly, AssemblyName pInstalledAssemblyName) {
            string newVersion = pInstalledAssemblyName.Version.ToString();
            string oldVersion = ((Version)AssemblyRedirectMap[pInstalledAssemblyName]).ToString();

            string xpath = string.Format("{0}:bindingRedirect[@oldVersion='{1}' and @newVersion='{2}']",ASM_PREFIX, oldVersion, newVersion);

            return XmlFns.NodeExists(pDependentAssembly, xpath, msAsmNamespaceManager);
        }

	    private static XmlNodeList GetBindingRedirectNodes(XmlElement pDependentAssembly) {
            string xpath = string.Format("{0}:bindingRedirect", ASM_PREFIX);
		    return pDependentAssembly.SelectNodes(xpath, msAsmNamespaceManager);
	    }

        private static string ByteArrayToHexString(byte[] pByteArray) {
            string hex = "";
            foreach (byte b in pByteArray) {
                // "x2" gives two lowercase hex digits per byte, so an 8-byte token becomes 16
                // characters. AssemblyExistsInGAC compares this string to the publicKeyToken
                // attribute with exact, case-sensitive equality.
                hex += b.ToString("x2");
            }
            return hex;
        }
        #endregion
    }
}
