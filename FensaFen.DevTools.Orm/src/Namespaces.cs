// Namespaces that files of this assembly import and that hold nothing they use (the parts that held
// them are not in the repository); declared empty so the imports compile.
namespace FensaFen.Persistence.Design.Domain { }
namespace FensaFen.Persistence.Design.Query { }
namespace FensaFen.Persistence.Design.Server { }
namespace FensaFen.Persistence.Design.PropertyGrid { }
namespace FensaFen.Persistence.Ws { }
namespace FensaFen.Persistence.Ws.DesignHost { }
namespace FensaFen.Persistence.WS.Configuration { }
namespace FensaFen.DevTools.Common { }
namespace FensaFen.DevTools.Framework { }
namespace FensaFen.DevTools.DTE.DteCodeModel { }
namespace FensaFen.DevTools.Orm.WebServiceImplementation { }
namespace FensaFen.DevTools.Orm.CustomDal { }
namespace FensaFen.DevTools.Orm.CustomDal.Sql { }
