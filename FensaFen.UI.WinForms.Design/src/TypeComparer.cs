/*
 * Orders types by their Name, ignoring case, for both generic and non-generic sorting. A null type
 * compares as an empty string, so it sorts before any named type, and same-named types from
 * different namespaces compare as equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.UI.WinForms.Design
{
	/// <summary>
	/// Compares types by name, ignoring case.
	/// </summary>
	public class TypeComparer : IComparer, IComparer<Type>
	{
		public TypeComparer()
		{
		}

		#region IComparer Members
		public int Compare(Type pX, Type pY)
		{
			string vString1 = pX != null ? pX.Name : string.Empty;
			string vString2 = pY != null ? pY.Name : string.Empty;
			return string.Compare(vString1, vString2, true);
		}

		public int Compare(object pX, object pY)
		{
			string vString1 = pX != null ? ((Type)pX).Name : string.Empty;
			string vString2 = pY != null ? ((Type)pY).Name : string.Empty;
			return string.Compare(vString1, vString2, true);
		}
		#endregion
	}
}
