using System;
using System.ComponentModel;

namespace FensaFen.Verification {
  /// <summary>
  /// Represents the association between an item that should cause a verification
  /// to occur and the verifiable item.
  /// </summary>
  public class TriggerLink {
    #region Private Variables

    private TriggerItem mTriggerItem;
    private TriggerTargetNavigator mTargetNavigator;
    private bool mReturnsMultipleTargets;

    #endregion

    #region Properties

    /// <summary>
    /// Item that acts as the trigger item for a verification.
    /// </summary>
    public TriggerItem TriggerItem {
      get { return mTriggerItem; }
    }

    /// <summary>
    /// Used for retrieving the target from the source instance.
    /// </summary>
    /// <remarks>
    /// If this value is not specified than the target will be evaluated on the 
    /// source instance.
    /// </remarks>
    public TriggerTargetNavigator TargetNavigator {
      get { return this.mTargetNavigator; }
    }

    /// <summary>
    /// Indicates whether the target might return multiple instances. 
    /// </summary>
    /// <remarks>
    /// If true this simply indicates that the traversal might return a single
    /// target or multiple targets.
    /// </remarks>
    public bool ReturnsMultipleTargets {
      get { return this.mReturnsMultipleTargets; }
    }

    #endregion Properties

    #region Instantiation and Initialization

    /// <summary>
    /// Constructs a new instance of a TriggerLink.
    /// </summary>
    /// <param name="pTriggerItem">Item that serves as the trigger for the verification event.</param>
    /// <param name="pTriggerItemToTargetNavigationPath">Path to use for closing the T<see cref="TriggerItem" /> and target item.  The path is evaluated relative to the item identified by the <paramref name="pTriggerItem" />.</param>
    /// <param name="pReturnsMultipleTargets">Indicates whether the target might return multiple instances.</param>
    public TriggerLink(TriggerItem pTriggerItem, string pTriggerItemToTargetNavigationPath, bool pReturnsMultipleTargets) {
      // The path is resolved once, against the trigger's declared type, when the link is built.
      PropertyDescriptor descriptor = FensaFen.Util.PropertyDescriptorFns.GetPropertyDescriptor(pTriggerItem.Type, pTriggerItemToTargetNavigationPath);
      Initialize(pTriggerItem, descriptor, pReturnsMultipleTargets);
    }

    /// <summary>
    /// Constructs a new instance of a TriggerLink.
    /// </summary>
    /// <param name="pTriggerItem">Item that serves as the trigger for the verification event.</param>
    /// <param name="pTriggerItemToTargetDescriptor">Describes the type and member which links the source and target.</param>
    /// <param name="pReturnsMultipleTargets">Indicates whether the target might return multiple instances.</param>
    public TriggerLink(TriggerItem pTriggerItem, PropertyDescriptor pTriggerItemToTargetDescriptor, bool pReturnsMultipleTargets) {
      Initialize(pTriggerItem, pTriggerItemToTargetDescriptor, pReturnsMultipleTargets);
    }

    /// <summary>
    /// Constructs a new instance of a TriggerLink.
    /// </summary>
    /// <param name="pTriggerItemDescriptor">Describes the type and member which acts as the trigger for the verification event.</param>    
    /// <param name="pTriggerItemToTargetNavigationPath">Path to use for closing the <paramref name="pTriggerItemDescriptor" /> and target item.  The path is evaluated relative to the item identified by the <paramref name="pTriggerItemDescriptor" />.</param>
    /// <param name="pReturnsMultipleTargets">Indicates whether the target might return multiple instances.</param>
    public TriggerLink(PropertyDescriptor pTriggerItemDescriptor, string pTriggerItemToTargetNavigationPath, bool pReturnsMultipleTargets) {
      TriggerItem item = new TriggerItem(pTriggerItemDescriptor);
      PropertyDescriptor descriptor = FensaFen.Util.PropertyDescriptorFns.GetPropertyDescriptor(item.Type, pTriggerItemToTargetNavigationPath);
      Initialize(item, descriptor, pReturnsMultipleTargets);
    }

    /// <summary>
    /// Constructs a new instance of a TriggerLink.
    /// </summary>
    /// <param name="pTriggerItemDescriptor">Describes the type and member which acts as the trigger for the verification event.</param>
    /// <param name="pTriggerItemToTargetDescriptor">Describes the type and member which links the source and target.</param>
    /// <param name="pReturnsMultipleTargets">Indicates whether the target might return multiple instances.</param>
    public TriggerLink(PropertyDescriptor pTriggerItemDescriptor, PropertyDescriptor pTriggerItemToTargetDescriptor, bool pReturnsMultipleTargets) {
      TriggerItem item = new TriggerItem(pTriggerItemDescriptor);
      Initialize(item, pTriggerItemToTargetDescriptor, pReturnsMultipleTargets);
    }

    /// <summary>
    /// Constructs a new instance of a TriggerLink.
    /// </summary>
    /// <param name="pTriggerItem">Item that serves as the trigger for the verification event.</param>
    /// <param name="pTriggerTargetNavigator">Delegate used for retrieving the target.</param>
    /// <param name="pReturnsMultipleTargets">Indicates whether the target could return multiple instances.</param>
    public TriggerLink(TriggerItem pTriggerItem, TriggerTargetNavigator pTriggerTargetNavigator, bool pReturnsMultipleTargets) {
      this.mTriggerItem = pTriggerItem;
      this.mTargetNavigator = pTriggerTargetNavigator;
      this.mReturnsMultipleTargets = pReturnsMultipleTargets;
    }

    /// <summary>
    /// Constructs a new instance of a TriggerLink.
    /// </summary>
    /// <param name="pTriggerItemDescriptor">Describes the type and member which acts as the trigger for the verification event.</param>    
    /// <param name="pTriggerTargetNavigator">Delegate used for retrieving the target.</param>
    /// <param name="pReturnsMultipleTargets">Indicates whether the target could return multiple instances.</param>
    public TriggerLink(PropertyDescriptor pTriggerItemDescriptor, TriggerTargetNavigator pTriggerTargetNavigator, bool pReturnsMultipleTargets) {
      this.mTriggerItem = new TriggerItem(pTriggerItemDescriptor);
      this.mTargetNavigator = pTriggerTargetNavigator;
      this.mReturnsMultipleTargets = pReturnsMultipleTargets;
    }

    #endregion Instantiation and Initialization

    #region Public Methods

    /// <summary>
    /// Returns the specified target object for a given source.
    /// </summary>
    /// <param name="pSourceInstance">Source to use when evaluating the target</param>
    /// <returns>Target object associated with the source instance.</returns>
    public object GetTarget(object pSourceInstance) {
      // With no navigator the source instance is its own target.
      if (mTargetNavigator == null) {
        return pSourceInstance;
      }
      // The navigator may return a collection when ReturnsMultipleTargets is true; callers handle
      // that.
      return mTargetNavigator(pSourceInstance);
    }

    #endregion Public Methods

    #region Private Methods

    private void Initialize(TriggerItem pTriggerItem, PropertyDescriptor pTriggerItemToTargetDescriptor, bool pReturnsMultipleTargets) {
      mTriggerItem = pTriggerItem;
      // The descriptor is captured and read on every GetTarget call, so the target reflects the
      // current value.
      if (pTriggerItemToTargetDescriptor != null) {
        mTargetNavigator = (o) => pTriggerItemToTargetDescriptor.GetValue(o);
      }
      mReturnsMultipleTargets = pReturnsMultipleTargets;
    }

    #endregion Private Methods
  }
}
