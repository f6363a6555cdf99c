/*
 * Settable user name, password and domain used as login credentials.
 */
using System;

namespace FensaFen.EntityModel {

  public interface ILoginCredential {
    String UserName { get; set; }
    String Password { get; set; }
    String Domain { get; set; }
  }

}
