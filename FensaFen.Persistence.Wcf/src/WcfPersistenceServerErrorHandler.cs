using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Text;
using FensaFen.Util;
using FensaFen.Persistence;

namespace FensaFen.Persistence.Wcf
{
   // WCF uses this interface to log and optionally handle unhandled exceptions on a service host. See the WCF documentation for
   // complete details.
   class WcfPersistenceServerErrorHandler : IErrorHandler
   {
      #region IErrorHandler Members

      public bool HandleError(Exception error)
      {
         // Returning false reports the error as not handled, so WCF's default error handling still
         // applies.
         return false;
      }

      public void ProvideFault(Exception error, MessageVersion version, ref Message msg)
      {
         // Create the message to return to the client.
         if (error is FaultException)
            return; // Will bubble this back as a FaultException<FaultType>

         // Any other exception becomes a typed fault, replacing the reply WCF would otherwise
         // send.
         MessageFault messageFault = CreateFault(error).CreateMessageFault();
         msg = Message.CreateMessage(version, messageFault, null);
      }

      #endregion

      private FaultException<PersistenceServerFault> CreateFault(Exception e)
      {
         // NetDataContractSerializer records CLR type names, so the client needs the same
         // exception types to deserialize it.
         NetDataContractSerializer serializer = new NetDataContractSerializer();
         StringBuilder sb = new StringBuilder();
         using (MemoryStream memStream  = new MemoryStream())
         {
            serializer.WriteObject(memStream, e);
            byte[] serBytes = memStream.ToArray();
            sb.Append(Encoding.ASCII.GetString(serBytes));
         }
         return new FaultException<PersistenceServerFault>(
                                                      new PersistenceServerFault
                                                      {
                                                          Message = e.Message, SerializedException = sb.ToString()
                                                      }, e.Message);
      }
   }
}
