/*
 * Flags naming the pre, asynchronous and post steps of a connect.
 */
using System;

namespace FensaFen.EntityModel {

  [Flags]
  internal enum ConnectAction {
    PreAction = 0x1,
    AsyncAction = 0x2,
    PostAction = 0x4,
    All = PreAction | AsyncAction | PostAction,
  }
}
