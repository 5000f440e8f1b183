using System;
using System.Collections.Generic;

namespace Rt2XmlCmnSvr.OpcRtCache
{
	/// <summary>
	/// the instances of CClientSubscription in CRuntimeItemLinkMgr are used to achieve
	/// broadcasting to the OPC proccessing groups in service specific client context.
	/// </summary>
	class CClientSubscription
	{
		// all items known to this client
		private List<CItemSubscriber> m_Items = new List<CItemSubscriber>();

		public CClientSubscription()
		{ }

		protected void Add(CItemSubscriber item)
		{
			m_Items.Add(item);
			// Sorting after each add keeps the subscribers ordered by ascending update rate.
			m_Items.Sort();
		}

		protected void Remove(CItemSubscriber item)
		{
			m_Items.Remove(item);
		}
	}
}
