/*
 * Static helpers for WPF TreeView item containers, which each item's ItemContainerGenerator
 * creates lazily. The helpers cope with this in two ways: they force pending UI work to run with
 * DoEvents, or they subscribe to the generator's StatusChanged event, unsubscribe once the status
 * reaches ContainersGenerated, and then carry on. Expand and collapse recurse through containers
 * that already exist and defer the rest. Path lookup walks down one data item per level. Child
 * selection first finds the container of the selected item, then picks a child by its ToString
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FensaFen.Core;

namespace FensaFen.Wpf.Controls {
  public static class TreeViewFns {

    public static void DoEvents() {
      // Invoke is synchronous, so queuing an empty delegate at Background priority returns only
      // after the dispatcher has handled the work queued above that priority.
      Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
    }

    public static void ExpandAll(TreeView treeView) {
      ExpandOrCollapseSubContainers(treeView, true);
    }

    public static void CollapseAll(TreeView treeView) {
      ExpandOrCollapseSubContainers(treeView, false);
    }

    public static TreeViewItem GetTreeViewItemForPath<T>(TreeView treeView, IEnumerable<T> pathItems, bool allowPartialMatch) {
      // Starts from the container of the first root item; pathItems are data items, not
      // containers.
      return GetTreeViewItemForPath<T>(treeView.Items[0] as TreeViewItem, pathItems, allowPartialMatch);
    }

    public static DependencyObject GetVisualRoot(DependencyObject depObj) {

      // Climbs one visual parent per call until GetParent returns null, and that last element is
      // the root.
      DependencyObject parent = VisualTreeHelper.GetParent(depObj);

      if (parent == null) return depObj;

      return GetVisualRoot(parent);
    }

    public static TreeViewItem GetTreeViewItemForPath<T>(TreeViewItem treeViewItem, IEnumerable<T> pathItems, bool allowPartialMatch) {

      // An empty path means the current item is the target.
      if (!pathItems.Any()) {
        return treeViewItem;
      }

      if (treeViewItem.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated) {
        // Expanding requests the child containers. The visual root is disabled while DoEvents
        // pumps the dispatcher, so it takes no input during that time.
        treeViewItem.IsExpanded = true;

        // Try to make sure the UI thread does work to create the children now, so still available below
        DependencyObject rootObject = GetVisualRoot(treeViewItem);
        if (rootObject is FrameworkElement) (rootObject as FrameworkElement).IsEnabled = false;
        DoEvents();
        if (rootObject is FrameworkElement) (rootObject as FrameworkElement).IsEnabled = true;
      }

      // Children are matched by their data item through the generator, not by their text.
      TreeViewItem childTreeViewItem = treeViewItem.ItemContainerGenerator.ContainerFromItem(pathItems.First()) as TreeViewItem;

      if (childTreeViewItem == null) {
        // Example: for path a, b, c where c has no container, a partial match returns b's
        // container; otherwise the result is null.
        if (allowPartialMatch) {
          return treeViewItem;
        } else {
          return null;
        }
      } else {
        return GetTreeViewItemForPath(childTreeViewItem, pathItems.Skip(1), allowPartialMatch);
      }
    }

    public static TreeViewItem GetTreeViewItemContainerFromElement(ItemsControl itemsControl, DependencyObject element) {
      DependencyObject curElement = element;

      // Walks up the visual parents to the nearest TreeViewItem, returning null if none is found.
      while (curElement != null && !(curElement is TreeViewItem)) {
        curElement = VisualTreeHelper.GetParent(curElement);
      }

      return curElement as TreeViewItem;
    }

    public static void WaitCursorWhileGenerating(TreeViewItem tvi) {
      // Does nothing when the containers already exist. Otherwise the wait cursor stays until
      // generation finishes, and the handler clears the override at DataBind priority.
      if (tvi.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated) {
        EventHandler itemsGenerated = null;
        itemsGenerated = delegate(object s, EventArgs args) {
          if ((s as ItemContainerGenerator).Status == GeneratorStatus.ContainersGenerated) {
            (s as ItemContainerGenerator).StatusChanged -= itemsGenerated;
            tvi.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new ThreadStart(() => Mouse.OverrideCursor = null));
          }
        };
        tvi.ItemContainerGenerator.StatusChanged += new EventHandler(itemsGenerated);

        Mouse.OverrideCursor = Cursors.Wait;
      }
    }

    public static void DoWhileGenerating(TreeViewItem tvi, Action beforeGenerated, Action afterGenerated) {
      // Both callbacks run only when generation is still pending: beforeGenerated runs now, and
      // afterGenerated is queued once the status reaches ContainersGenerated.
      if (tvi.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated) {
        EventHandler itemsGenerated = null;
        itemsGenerated = delegate(object sender, EventArgs args) {
          ItemContainerGenerator generator = (ItemContainerGenerator)sender;
          if (generator.Status == GeneratorStatus.ContainersGenerated) {
            generator.StatusChanged -= itemsGenerated;
            tvi.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new ThreadStart(() => afterGenerated()));
          }
        };
        tvi.ItemContainerGenerator.StatusChanged += new EventHandler(itemsGenerated);
        beforeGenerated();
      }
    }

    private static void ExpandOrCollapseSubContainers(ItemsControl parentContainer, bool isExpanded) {
      parentContainer.Items.Cast<Object>().ForEach(it => ExpandOrCollapseItem(it, parentContainer, isExpanded));
    }

    private static void ExpandOrCollapseItem(Object item, ItemsControl parentContainer, bool isExpanded) {
      TreeViewItem container = parentContainer.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

      // Items with no children, or with no container yet, are skipped and their IsExpanded is left
      // as it is.
      if (container != null && container.Items.Count > 0) {
        ItemContainerGenerator generator = container.ItemContainerGenerator;
        // When the children have no containers yet, the recursion waits for the generator. Setting
        // IsExpanded below is what lets generation start for an expand.
        if (generator.Status != GeneratorStatus.ContainersGenerated) {
          EventHandler expandMethod = null;
          expandMethod = delegate(object e, EventArgs o) {
            if (generator.Status == GeneratorStatus.ContainersGenerated) {
              generator.StatusChanged -= expandMethod;
              ExpandOrCollapseSubContainers(container, isExpanded);
            }
          };
          generator.StatusChanged += expandMethod;
        } else {
          ExpandOrCollapseSubContainers(container, isExpanded);
        }
        container.IsExpanded = isExpanded;
      }
    }

    public static void SelectChildOfCurrentSelection(TreeView treeView, String childText) {
      Object selectedItem = treeView.SelectedItem;
      // With nothing selected, no child is selected either.
      if (selectedItem == null) return;
      var container = FindSelectedContainer(treeView, selectedItem);
      if (container != null) SelectChildItem(container, childText);
    }

    private static TreeViewItem FindSelectedContainer(ItemsControl parentContainer, Object selectedItem) {
      ItemContainerGenerator generator = parentContainer.ItemContainerGenerator;
      // Only levels whose containers are already generated are searched, so branches that have
      // never been expanded are not looked into.
      if (generator.Status == GeneratorStatus.ContainersGenerated) {
        foreach (Object item in parentContainer.Items) {
          TreeViewItem container = generator.ContainerFromItem(item) as TreeViewItem;
          if (item.Equals(selectedItem)) {
            return container;
          } else {
            TreeViewItem cont = FindSelectedContainer(container, selectedItem);
            if (cont != null) return cont;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// The handler is subscribed before IsExpanded is set, so the generation that expanding may
    /// start is not missed.
    /// </summary>
    private static void SelectChildItem(TreeViewItem container, String childText) {
      ItemContainerGenerator generator = container.ItemContainerGenerator;
      if (generator.Status != GeneratorStatus.ContainersGenerated) {
        EventHandler selectWhenReadyMethod = null;
        selectWhenReadyMethod = delegate(object e, EventArgs o) {
          if (generator.Status == GeneratorStatus.ContainersGenerated) {
            generator.StatusChanged -= selectWhenReadyMethod;
            SelectChild(container, generator, childText);
          }
        };
        generator.StatusChanged += selectWhenReadyMethod;
      } else {
        SelectChild(container, generator, childText);
      }
      container.IsExpanded = true;
    }

    private static void SelectChild(TreeViewItem container, ItemContainerGenerator generator, String childText) {
      foreach (Object child in container.Items) {
        // Each child whose ToString equals childText has its IsSelected set in turn.
        if (child.ToString() == childText) {
          TreeViewItem childContainer = (TreeViewItem)generator.ContainerFromItem(child);
          childContainer.IsSelected = true;
        }
      }
    }
  }
}
