using System;
using System.Reflection;
using System.Linq;

namespace FensaFen.Persistence
{
	/// <summary>
	/// Identifies a entity class as a subscriber table and denotes the type of subscriber key 
	/// it uses for segregating data.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class SubscriberInjection : Attribute
	{
		/// <summary>
		/// Entity classes without the attribute default to SubscriberCompanyId. Inherited
		/// attributes are not considered.
		/// </summary>
		public static SubscriberInjectionEnum GetEntitySubscriberInjection(Type pEntity)
		{ 
			object att = pEntity.GetCustomAttributes(false).Where(ca => ca is SubscriberInjection).FirstOrDefault();

			if (att == null)
				return SubscriberInjectionEnum.SubscriberCompanyId;
			else
				return (att as SubscriberInjection).SubscriberInjectionMethod;

		}

		public SubscriberInjection(SubscriberInjectionEnum pSubscriberInjection)
		{
			this.SubscriberInjectionMethod = pSubscriberInjection;
		}

		public SubscriberInjectionEnum SubscriberInjectionMethod { get; private set; }
	}
}
