/*
 * Bit flags classifying files; NonLinkedCustomizableCode combines CustomizableCode and NonLinked.
 */
using System;

namespace FensaFen.VisualStudio.OM.CodeGenerator
{
	[Flags]
	public enum OMFileType
	{
		GeneratedCode = 1,
		CustomizableCode = 2,
		NonLinked = 4,
		NonLinkedCustomizableCode = 2 | 4,
	}
}
