/*
 * Caches the latest value, quality, timestamp and error of one runtime item, along with the data
 * type, access rights and scan rate read from its property collection. SetVQT stores a new sample
 * and calls OnDataChanged on each subscriber, and GetVQT hands the cached sample back. Subscribers
 * are kept sorted by ascending update rate, so the first one holds the fastest rate any subscriber
 * asks for. That rate is returned whenever the subscriber list changes.
 */
using System;
using System.Collections.Generic;
using Opc;
using Opc.Da;

using Siemens.MELBOURNE_Lib;

namespace Rt2XmlCmnSvr.OpcRtCache
{
	/// <summary>
	/// the instances of CItem are used to hold current data of one OPC Item
	/// </summary>
	class CItem
	{
		private string		 m_RtName						= null;
		private ItemIdentifier m_Identifier					= new ItemIdentifier();

		private System.Runtime.InteropServices.VarEnum	m_DataType     = System.Runtime.InteropServices.VarEnum.VT_EMPTY;
		private __MIDL___MIDL_itf_MelbReg_0216_0002 m_AccessRight = __MIDL___MIDL_itf_MelbReg_0216_0002.INS_ACCESSRIGHTS_NOTHING;

		private float		   m_ScanRate		= 0.0f;

		private object			m_Value			= new object();
		private int				m_Quality		= 0; 
		private DateTime		m_Timestamp		= new DateTime();
		private long			m_Error			= 0;

		private int				m_UsageCount	= 0;
		private List<CItemSubscriber> m_Subscribers = new List<CItemSubscriber>();

		public CItem(string rtName, string name, string path, ItemPropertyCollection props)
		{
			m_RtName = rtName;
			m_Identifier.ItemName = name;
			m_Identifier.ItemPath = path;

			// Only the data type, access rights and scan rate properties are read and the rest are
			// ignored; a missing one leaves its field at the default, such as VT_EMPTY.
			foreach (ItemProperty property in props)
			{
				if (property.ID == Property.DATATYPE)
				{
					m_DataType = Rt2XmlCmnSvr.Utilities.Converter.DataType((System.Type)property.Value);
				}
				else if (property.ID == Property.ACCESSRIGHTS)
				{
					m_AccessRight = Rt2XmlCmnSvr.Utilities.Converter.AccessRights(property);
				}
				else if (property.ID == Property.SCANRATE)
				{
					m_ScanRate = (float)property.Value;
				}
			}
		}

		public string RuntimeName
		{
			get { return m_RtName; }
		}

		public System.Runtime.InteropServices.VarEnum DataType
		{
			get { return m_DataType; }
		}

		public __MIDL___MIDL_itf_MelbReg_0216_0002 AccessRights
		{
			get { return m_AccessRight; }
		}

		public uint UpdateRate
		{
			get
			{
				// With no subscribers uint.MaxValue is returned; otherwise the first entry is
				// used, which the sort in AddSubscriber makes the smallest rate.
				uint result = uint.MaxValue;
				if (m_Subscribers.Count > 0)
				{
					result = m_Subscribers[0].UpdateRate;
				}
				return result;
			}
		}

		public ItemIdentifier Identifier
		{ 
			get { return m_Identifier; }
		}

		public void GetVQT(
			ref object		value,
			ref short		quality,
			ref DateTime	timestamp,
			ref long		error)
		{
			value		= m_Value;
			quality		= (short)m_Quality;
			timestamp	= m_Timestamp;
			error		= m_Error;
		}

		public void SetVQT(
			object value,
			int quality,
			DateTime ts,
			long error)
		{
			// Storing and notifying are skipped only when timestamp, quality and value all match.
			// The value test compares references, so a null value, as ResetVQT passes, always
			// counts as a change.
			if ((m_Timestamp == ts) && (m_Quality == quality) && (m_Value != null) && (value != null) && (m_Value == value)) return;

			m_Value		= value;
			m_Quality	= quality;
			m_Timestamp	= ts;
			m_Error		= error;

			foreach (CItemSubscriber member in m_Subscribers)
			{
				member.OnDataChanged();
			}
		}

		public void ResetVQT(
			DateTime ts)
		{
			SetVQT(null, m_CodeOutOfService, ts, 0);
		}

		private static System.Int32 m_CodeOutOfService = new Quality(qualityBits.bad_outOfService).GetCode();

		public Int32 IncrementUsageCount()
		{
			return ++m_UsageCount;
		}

		public Int32 DecrementUsageCount()
		{
			return --m_UsageCount;
		}

		public UInt32 AddSubscriber(CItemSubscriber subscriber)
		{
			m_Subscribers.Add(subscriber);
			// Sorting uses CompareTo on the update rate, so rates 1000 then 250 leave 250 at index
			// 0.
			m_Subscribers.Sort();
			return m_Subscribers[0].UpdateRate;
		}

		public UInt32 RemoveSubscriber(CItemSubscriber subscriber)
		{
			// Removing an entry keeps the sorted order, so no new sort is needed before UpdateRate
			// reads the first entry.
			m_Subscribers.Remove(subscriber);
			return UpdateRate;
		}
	}
}
