using System;

namespace Rt2XmlCmnSvr.OpcRtCache
{
	/// <summary>
	/// to handle asynchrone data exchange between the clients and CItem instances this abstract class is used.
	/// </summary>
	abstract class CItemSubscriber : IComparable
	{
		/// <summary>
		/// Called by CItem.SetVQT after the new values are stored, so GetVQT already sees them.
		/// </summary>
		public abstract void OnDataChanged();

		CItem m_MyItem					= null;
		private UInt32 m_UpdateRate		= UInt32.MaxValue;

		public CItemSubscriber(CItem item, UInt32 updateRate)
		{
			m_MyItem = item;
			m_UpdateRate = updateRate;
		}

		public UInt32 UpdateRate
		{
			get { return m_UpdateRate; }
		}

		public CItem Item
		{
			get { return m_MyItem; }
		}

		// implementation of IComparable
		int IComparable.CompareTo(Object obj)
		{
			CItemSubscriber subscriber = (CItemSubscriber)obj;
			
			// Orders by ascending update rate, so a sort puts the fastest subscriber first. Any
			// other object type throws on the cast.
			return this.UpdateRate.CompareTo(subscriber.UpdateRate);
		}
	}
}
