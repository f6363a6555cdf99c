using System;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using FensaFen.DevTools.Orm;
using EnvDTE80;

namespace FensaFen.DevTools.Orm.VSPackage;

/// <summary>
/// This is the class that implements the package exposed by this assembly.
///
/// The minimum requirement for a class to be considered a valid package for Visual Studio
/// is to implement the IVsPackage interface and register itself with the shell.
/// This package uses the helper classes defined inside the Managed Package Framework (MPF)
/// to do it: it derives from the Package class that provides the implementation of the
/// IVsPackage interface and uses the registration attributes defined in the framework to
/// register itself and its components with the shell. These attributes tell the pkgdef creation
/// utility what data to put into .pkgdef file.
/// 
/// In order to be loaded inside Visual Studio in a machine that has not the VS SDK installed, 
/// the package has to be registered in the application's package resource file (pkgdef).
/// </summary>
// This attribute tells the registration utility (regpkg.exe) that this class needs
// to be registered as package.
[PackageRegistration(UseManagedResourcesOnly = true)]
[InstalledProductRegistration("#110", "#112", "3.8.21.0", IconResourceID = 400)]
[ProvideMenuResourceAttribute("Menus.ctmenu", 1)]
[Guid(GuidList.guidFensaFen_DevTools_Orm_VSPackagePkgString)]
[SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
public sealed class OrmVSPackage : Package
{
	/// <summary>
	/// Holds the single generator window between command invocations; null when none is open.
	/// </summary>
	private EntityGeneratorDialog mDialog;

	/// <summary>
	/// Default constructor of the package.
	/// Inside this method you can place any initialization code that does not require 
	/// any Visual Studio service because at this point the package object is created but 
	/// not sited yet inside Visual Studio environment. The place to do all the other 
	/// initialization is the Initialize method.
	/// </summary>
	public OrmVSPackage()
	{
	}

	/////////////////////////////////////////////////////////////////////////////
	// Overriden Package Implementation

	#region Package Members

	/// <summary>
	/// Initialization of the package; this method is called right after the package is sited, so this is the place
	/// where you can put all the initialization code that rely on services provided by VisualStudio.
	/// </summary>
	protected override
	void Initialize()
	{
		base.Initialize();
		// Without the menu command service, no command is added and the menu item never calls back
		// into this package.
		OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
		if (null != mcs)
		{
			// Create the command for the menu item.
			CommandID menuCommandID = new CommandID(GuidList.guidFensaFen_DevTools_Orm_VSPackageCmdSet, (int)PkgCmdIDList.cmdidOrmInitialize);
			// The callback is bound to the package instance, so mDialog is shared by every
			// invocation of the command.
			MenuCommand menuItem = new MenuCommand(this.MenuItemCallback, menuCommandID);
			mcs.AddCommand(menuItem);
		}
	}
	#endregion

	/// <summary>
	/// This function is the callback used to execute a command when the a menu item is clicked.
	/// See the Initialize method to see how the menu item is associated to this function using
	/// the OleMenuCommandService service and the MenuCommand class.
	/// </summary>
	private
	void MenuItemCallback(object sender, EventArgs e)
	{
		// A window that is still busy is reused and raised rather than replaced, so only one
		// generator window exists at a time.
		if (mDialog != null)
		{
			if (mDialog.IsDone)
			{
				// A finished window is closed and dropped so the code below always opens a fresh
				// one.
				mDialog.Close();
				mDialog = null;
			}
			else
			{
				mDialog.BringToFront();
				// Returning here skips initializing OrmHelper again while the running window
				// depends on it.
				return; // We're just continuing to show anyway
			}
		}

		// Ensure OrmHelper is hooked up
		OrmHelper.Initialize((DTE2)GetService(typeof(SDTE)));

		// Show entity generator dialog
		mDialog = new EntityGeneratorDialog(OrmUIType.Vs);
		// Show is modeless, so the callback returns at once and the window stays open while Visual
		// Studio remains usable.
		mDialog.Show();
	}
}
