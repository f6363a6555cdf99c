// Namespaces the files of this folder import but that no type of the product declares.
namespace FensaFen.EntityModel.Edm.Resources { }
namespace FensaFen.EntityModel.Query { }
