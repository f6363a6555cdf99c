// Namespaces the files of this folder import but that no type of the product declares.
namespace FensaFen.CodeGen { }
namespace FensaFen.Core.Util { }
