using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using FensaFen.Util;

namespace FensaFen.UI.WinForms.Design
{
	/// <summary>
	/// Class that manages the interaction with a <see cref="TreeView"/> that
	/// displays a list of properties in hierarchial manner for a given class.
	/// </summary>
	public class TreeViewPropertyManager
	{

		/// <summary>
		/// SelectItem is called with the selected path when Return is pressed. ConvertForDragDrop
		/// supplies the data dragged for a path. DragDropped receives every drop on the tree.
		/// </summary>
		public interface IOwner
		{
			void SelectItem(string pPropertyPath);
			Object ConvertForDragDrop(string pPropertyPath);
			void DragDropped(DragEventArgs pArgs);
		}

		#region Private Data

		private IOwner mOwner;
		private TreeView mTreeView;
		private TagInfo mRootTagInfo;
		private Type mDeclaringType;
		private PropertyFilterLevel mFilterLevel = PropertyFilterLevel.High;
		private string mPropertyPath;

		private class TagInfo
		{
			public Type PropertyType;                 // The type of the current property.
			public PropertyDescriptor PropertyDescriptor;
			public int FilterLevel;                   // The level of property filtering when processing this node
			public int RefCount;                      // Count of number of related declarations, 0 means no property defined.

			public TagInfo(Type pPropertyType)
			{
				PropertyType = pPropertyType;
				// -1 marks the node as not yet built, so the next InitializeNode call fills its
				// children.
				FilterLevel = -1;
				RefCount = 0;
			}

			public TagInfo(PropertyDescriptor pDescriptor)
			{
				PropertyDescriptor = pDescriptor;
				PropertyType = pDescriptor.PropertyType;
				FilterLevel = -1;
				RefCount = 0;
			}
		}
		#endregion

		#region Ctor

		public TreeViewPropertyManager(IOwner pOwner, TreeView pTreeView, Type pDeclaringType)
		{
			mOwner = pOwner;
			mTreeView = pTreeView;
			// Without AllowDrop the DragEnter and DragDrop handlers never fire.
			mTreeView.AllowDrop = true;
			mTreeView.BeforeSelect += new TreeViewCancelEventHandler(TreeViewBeforeSelectHandler);
			mTreeView.BeforeExpand += new TreeViewCancelEventHandler(TreeViewBeforeExpandOrCollapseHandler);
			mTreeView.KeyDown += new KeyEventHandler(TreeViewKeyDownHandler);
			mTreeView.ItemDrag += new ItemDragEventHandler(TreeViewItemDragHandler);
			mTreeView.DragEnter += new DragEventHandler(TreeViewDragEnterHandler);
			mTreeView.DragDrop += new DragEventHandler(TreeViewDragDropHandler);
			// Makes FullPath a dotted property path, e.g. "Address.City", which LocateNode splits
			// on the same character.
			mTreeView.PathSeparator = ".";
			mTreeView.ShowLines = true;

			// Set through the property so the tree is built after the handlers and separator are
			// in place. A null type matches the initial null field, so nothing is built.
			DeclaringType = pDeclaringType;
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// The <see cref="Type"/> of the object defining all the properties that
		/// can be managed.
		/// </summary>
		public Type DeclaringType
		{
			get { return mDeclaringType; }
			set
			{
				if (mDeclaringType == value) return;
				mDeclaringType = value;
				InitializeTree();
			}
		}

		/// <summary>
		/// The currently selected property path.
		/// </summary>
		public string PropertyPath
		{
			get { return mPropertyPath; }
			set
			{
				if (mPropertyPath == value) return;
				mPropertyPath = value;
				// Setting the path selects the matching node. Selecting with the mouse updates the
				// field directly instead, so SelectNode is not called again.
				SelectNode(mPropertyPath);
			}
		}

		/// <summary>
		/// The property filter leve being used to control what properities 
		/// are being displayed in the tree view.
		/// </summary>
		public PropertyFilterLevel FilterLevel
		{
			get { return mFilterLevel; }
			set
			{
				if (mFilterLevel == value) return;
				mFilterLevel = value;
				InitializeTree();
			}
		}
		#endregion

		#region Public Methods

		public void SelectNode(string pPropertyPath)
		{
			mTreeView.SelectedNode = LocateNode(pPropertyPath);
			mTreeView.Select();     // Lose focus so text box has to be clicked to get keydown.
			mTreeView.Focus();
		}

		public TreeNode LocateNode(string pPropertyPath)
		{
			// pPropertyPath must not be null. "Address.City" splits into "Address" then "City",
			// each looked up under the node found before it.
			string[] vPropNames = pPropertyPath.Split(mTreeView.PathSeparator.ToCharArray()[0]);
			TreeNode vCurNode = null;
			foreach (string vPropName in vPropNames)
			{
				vCurNode = FindNode(vCurNode, vPropName);
				// Each node on the way is selected. If a segment is missing, the selection becomes
				// null and the method returns null.
				mTreeView.SelectedNode = vCurNode;
				if (vCurNode == null) break;
			}
			return vCurNode;
		}
		#endregion

		#region Private/Protected Methods

		/// <summary>
		/// Reset and initialize the tree control.
		/// </summary>
		private void InitializeTree()
		{
			mTreeView.Nodes.Clear();
			if (mDeclaringType == null) return;
			mTreeView.Nodes.Add(mDeclaringType.ToString());
			mRootTagInfo = new TagInfo(mDeclaringType);
			// Depth 1 builds the top-level properties and their children, so those nodes can show
			// expand buttons.
			InitializeNode(null, 1);
		}

		/// <summary>
		/// Initialize a node of the tree view.  Only the first level of subnodes
		/// are actually popuated with their properties.
		/// </summary>
		private void InitializeNode(TreeNode pNode, int pDepth)
		{
			TagInfo vTgInfo = GetTagInfo(pNode);
			// Returns when the node's children were already built for the current filter level.
			if (vTgInfo.FilterLevel == (int)FilterLevel) return;

			ArrayList vPropCol = new ArrayList(TypeDescriptor.GetProperties(vTgInfo.PropertyType));
			vPropCol.Sort(new PropertyDescriptorComparer());
			// Existing children are discarded with their tags, including their reference counts.
			GetNodeCollection(pNode).Clear();

			foreach (PropertyDescriptor vPropDesc in vPropCol)
			{
				if (!PropertyVisible(vPropDesc)) continue;
				TreeNode vSubNode = GetNodeCollection(pNode).Add(vPropDesc.Name);
				vSubNode.Tag = new TagInfo(vPropDesc);
				if (pDepth > 0)
				{
					InitializeNode(vSubNode, pDepth - 1);
				}
			}
			// A depth-0 pass adds children without marking the node. Example: building the top
			// level marks the root and gives "Address" its children unmarked, so expanding
			// "Address" rebuilds them at depth 1 and marks it.
			if (pDepth > 0) vTgInfo.FilterLevel = (int)FilterLevel;	// Mark only processed node with filter level.
		}

		/// <summary>
		/// Get the collection of nodes that are under the specified node.
		/// </summary>
		private TreeNodeCollection GetNodeCollection(TreeNode pNode)
		{
			if (pNode == null) return mTreeView.Nodes;
			return pNode.Nodes;
		}

		private TagInfo GetTagInfo(TreeNode pNode)
		{
			if (pNode == null) return mRootTagInfo;
			return ((TagInfo)pNode.Tag);
		}

		private TreeNode FindNode(TreeNode pNode, string pNodeName)
		{
			// Makes sure the children exist before searching. Expand then fires BeforeExpand,
			// which builds one level further.
			InitializeNode(pNode, 0);
			if (pNode != null) pNode.Expand();
			foreach (TreeNode vSearchNode in GetNodeCollection(pNode))
			{
				if (vSearchNode.Text == pNodeName) return vSearchNode;
			}
			return null;
		}

		private string GetPathFromNode(TreeNode pNode)
		{
			return pNode.FullPath;
		}

		private bool PropertyVisible(PropertyDescriptor pDescriptor)
		{
			if (pDescriptor == null) return false;

			if (FilterLevel == PropertyFilterLevel.None) return true;

			// "ItemArray" is hidden at every filter level except None.
			if (pDescriptor.Name == "ItemArray") return false;

			DBDataTypeAttribute.GetPropertyType(pDescriptor);
			return BindingDesignFns.Browsable(pDescriptor);
		}
		#endregion

		#region Events

		/// <summary>
		/// Add or subtract one reference from the node.  A reference means there is a
		/// BindingDeclaration that uses the particular property path.
		/// </summary>
		private void AdjustRef(TreeNode pNode, int pAdjustment)
		{
			TagInfo vTgInfo = GetTagInfo(pNode);
			vTgInfo.RefCount += pAdjustment;
			// A node with one or more references is drawn in ButtonShadow. At zero or below it
			// returns to the tree's background colour.
			if (vTgInfo.RefCount > 0)
			{
				pNode.BackColor = SystemColors.ButtonShadow;
			}
			else
			{
				pNode.BackColor = mTreeView.BackColor;
			}
		}

		private void TreeViewBeforeExpandOrCollapseHandler(object sender, TreeViewCancelEventArgs pArgs)
		{
			if (pArgs.Action == TreeViewAction.Expand)
			{
				InitializeNode(pArgs.Node, 1);
			}
		}

		private void TreeViewBeforeSelectHandler(object sender, TreeViewCancelEventArgs pArgs)
		{
			mPropertyPath = GetPathFromNode(pArgs.Node);
		}

		private void TreeViewKeyDownHandler(object sender, KeyEventArgs pArgs)
		{
			// Return does nothing unless a non-empty path is selected.
			if (pArgs.KeyCode == Keys.Return && PropertyPath != null && PropertyPath.Length > 0)
			{
				if (mTreeView.SelectedNode != null)
				{
					AdjustRef(mTreeView.SelectedNode, 1);
				}
				mOwner.SelectItem(PropertyPath);
			}
		}

		private void TreeViewItemDragHandler(object sender, ItemDragEventArgs pArgs)
		{
			TreeNode vDraggedNode = (TreeNode)pArgs.Item;
			string vPath = GetPathFromNode(vDraggedNode);
			object vText = mOwner.ConvertForDragDrop(vPath);
			// The owner decides what is dragged. DragEnter accepts every drag as Move, so any drop
			// on the tree reaches the owner.
			mTreeView.DoDragDrop(vText, DragDropEffects.Move);
		}

		private void TreeViewDragEnterHandler(object pSender, DragEventArgs pArgs)
		{
			pArgs.Effect = DragDropEffects.Move;
		}

		private void TreeViewDragDropHandler(object pSender, DragEventArgs pArgs)
		{
			mOwner.DragDropped(pArgs);
		}
		#endregion
	}
}
