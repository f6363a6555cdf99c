using System;
namespace FensaFen.EntityModel {
  public class CacheQueryOptions {
  }
}
