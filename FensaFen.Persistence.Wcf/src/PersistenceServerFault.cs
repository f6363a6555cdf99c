using System.Runtime.Serialization;
using System.ServiceModel;

namespace FensaFen.Persistence.Wcf
{
   // Pass the serialized exception with  a fault

   // The current choice is to catch all exceptions at the server and pass them back as FaultExceptions
   // on the client then throw the inner exception.

   [DataContractAttribute]
   class PersistenceServerFault
   {
      [DataMemberAttribute]
      public string Message;

      /// <summary>
      /// Holds the server exception as NetDataContractSerializer XML, decoded to text as ASCII.
      /// </summary>
      [DataMemberAttribute]
      public string SerializedException;
   }
}
