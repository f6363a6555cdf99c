/*
 * Holds the column bindings of a grid binding manager, typed as DataGridViewBindingDescriptor.
 * Each Add overload builds a descriptor from its arguments and funnels into
 * Add(DataGridViewBindingDescriptor). That method appends the descriptor to the underlying List
 * and hands the same instance back, so callers can adjust it further. Lookup and removal go by
 * property path through the base Get, and the result is cast to the grid descriptor type.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using FensaFen.UI;

namespace FensaFen.UI.WinForms.DotnetControls
{
    public class DataGridViewBindingDescriptorCollection : BindingDescriptorCollection
    {
        public DataGridViewBindingDescriptor this[int pIndex]
        {
            get {return (DataGridViewBindingDescriptor)base[pIndex];}
        }
                
        /// <summary>
        /// Overridden so the base collection sees DataGridViewBindingDescriptor as its element
        /// type.
        /// </summary>
        protected override Type CollectionType
        {
            get { return typeof(DataGridViewBindingDescriptor); }
        }

        /// <summary>
        /// The shorthand overloads pass null for whichever of converter and control type they omit.
        /// </summary>
        public DataGridViewBindingDescriptor Add(string pColumnTitle, string pPropertyPath)
        {
            return this.Add(pColumnTitle, pPropertyPath, null, null);
        }

        public DataGridViewBindingDescriptor Add(string pColumnTitle, string pPropertyPath, IDataConverter pConverter)
        {
            return this.Add(pColumnTitle, pPropertyPath, pConverter, null);
        }

        public DataGridViewBindingDescriptor Add(string pColumnTitle, string pPropertyPath, Type pControlType)
        {
            return this.Add(pColumnTitle, pPropertyPath, null, pControlType);
        }

        public DataGridViewBindingDescriptor Add(string pColumnTitle, string pPropertyPath, IDataConverter pConverter, Type pControlType)
        {
            // The descriptor is built against BoundType. A collection with no BoundType yet
            // refuses these overloads rather than create a binding with no type.
            if (this.BoundType == null)
            {
                throw new InvalidOperationException("Datasource or BoundType must be set before adding bindings with this signature.");
            }

            DataGridViewBindingDescriptor descriptor = new DataGridViewBindingDescriptor(pColumnTitle, this.BoundType,
                pPropertyPath, pConverter, pControlType);

            this.Add(descriptor);

            return descriptor;
        }

        public DataGridViewBindingDescriptor Add(ViewDescriptor pViewDescriptor)
        {
            return this.Add(pViewDescriptor, null);
        }

        /// <summary>
        /// Wraps a ViewDescriptor that is already built; the control type may be null.
        /// </summary>
        public DataGridViewBindingDescriptor Add(ViewDescriptor pViewDescriptor, Type pControlType)
        {
            DataGridViewBindingDescriptor descriptor = new DataGridViewBindingDescriptor(pControlType, pViewDescriptor);
            this.Add(descriptor);

            return descriptor;

        }

        public DataGridViewBindingDescriptor Add(DataGridViewBindingDescriptor pDescriptor)
        {
            this.List.Add(pDescriptor);
            return pDescriptor;
        }

        public DataGridViewBindingDescriptor Get(string pPropertyPath)
        {
            return (DataGridViewBindingDescriptor)base.Get(pPropertyPath);
        }

        public new void Remove(DataGridViewBindingDescriptor pDescriptor)
        {
            if (pDescriptor != null)
                this.List.Remove(pDescriptor);
        }

        /// <summary>
        /// If the path lookup yields null, the null check in Remove(descriptor) turns this into a
        /// no-op.
        /// </summary>
        public new void Remove(string pPropertyPath)
        {
            DataGridViewBindingDescriptor descriptor = this.Get(pPropertyPath);
            this.Remove(descriptor);
        }
        
    }
}
