/*
 * Event data carrying a message text and its status; the one-argument constructor sets the status
 * to Information.
 */
using System;

namespace FensaFen.DevTools.Orm {
  public class MessageEventArgs : EventArgs {

     public MessageEventArgs(string pMessage) : this(pMessage, MessageStatus.Information) {
    }

    public MessageEventArgs(string pMessage, MessageStatus pStatus)  {
      mMessage = pMessage;
      mMessageStatus = pStatus;
    }

    public string Message {
      get { 
        return mMessage; 
      }
    }

    public MessageStatus Status {
      get { 
        return mMessageStatus; 
      }
    }

    string mMessage;
    MessageStatus mMessageStatus;

  }
}
