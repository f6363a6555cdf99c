/*
 * Gives this application a typed entity manager for the data source keyed "NorthwindEntities". Its
 * static constructor hands the current assembly to EntityRelation.InitializeEntityRelations once,
 * before any instance or static member is used. The four constructors pass their arguments
 * unchanged to EntityManager, and Order_Details builds queries over Order_Detail bound to the
 * manager it is read from.
 */
using FensaFen.EntityModel;

namespace SilverlightApplication1
{
    [DataSourceKeyName("NorthwindEntities")]
    public class NorthwindEntities : EntityManager
    {
        /// <summary>
        /// C# runs this once per application domain, before the first instance is created or a
        /// static member such as DefaultManager is read.
        /// </summary>
        static NorthwindEntities()
        {
            EntityRelation.InitializeEntityRelations(System.Reflection.Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// With no arguments this connects (shouldConnect is true) and uses
        /// EntityServiceOption.UseDefaultService.
        /// </summary>
        public NorthwindEntities
        (
            bool shouldConnect = true,
            string dataSourceExtension = null,
            FensaFen.EntityModel.EntityServiceOption entityServiceOption = FensaFen.EntityModel.EntityServiceOption.UseDefaultService,
            string compositionContextName = null
        )
            : base(shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName)
            {}

        public NorthwindEntities
        (
            FensaFen.EntityModel.EntityManagerContext entityManagerContext
        )
            : base(entityManagerContext)
            {}

        public NorthwindEntities
        (
            FensaFen.EntityModel.EntityManager entityManager,
            bool shouldConnect,
            string dataSourceExtension = null,
            FensaFen.EntityModel.EntityServiceOption entityServiceOption = FensaFen.EntityModel.EntityServiceOption.UseDefaultService,
            string compositionContextName = null
        )
            : base(entityManager, shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName)
            {}

        public NorthwindEntities
        (
            FensaFen.EntityModel.EntityManager entityManager,
            FensaFen.EntityModel.EntityManagerContext entityManagerContext = null
        )
            : base(entityManager, entityManagerContext)
            {}

        public static NorthwindEntities DefaultManager
        {
            get
            {
                return GetDefaultEntityManager<NorthwindEntities>();
            }
        }

        /// <summary>
        /// Each read creates a new query object tied to this manager; its name matches the
        /// "NorthwindEntities.Order_Details" set declared on Order_Detail.
        /// </summary>
        public EntityQuery<Order_Detail> Order_Details
        {
            get { return new EntityQuery<Order_Detail>("Order_Details", this); }
        }
    }
}
