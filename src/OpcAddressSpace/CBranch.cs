using System;
using System.Collections.Generic;

using OpcXml.Da10;

namespace Rt2XmlCmnSvr.OpcAddressSpace
{
	/// <summary>
	/// CBranch holds the child components
	/// of one component in a hash table.
	/// </summary>
	class CBranch : CElement
	{
		// holds all branches and leaves of a branch (lazy browsing)
		// in a hashtable
		protected Dictionary<string, CElement> m_Children = new Dictionary<string, CElement>();
		// indicates for lazy browsing if a level is already browsed (levels > 1)
		// first level is browsed at the moment we need 
		private bool m_IsBrowsed = false;

		public CBranch(BrowseElement opcElem, CBranch parent) : base (opcElem, parent)
		{
		}

		// the short name cannot be used because it is relative to the parent
		public override String ID
		{ 
			get { return Root.ElemFullPath(this); }
		}

		public override bool IsNode()
		{
			return true;
		}

		public override bool IsLeaf()
		{
			return false;
		}

		public bool IsBrowsed
		{
			get { return m_IsBrowsed; }
			set { m_IsBrowsed = value; }
		}
		// lookup from the hash table containing direct children
		public CElement Lookup(String shortName)
		{
			// Returns null for an empty name, for a name that is not a direct child and, through
			// the swallowed exception, for a null name.
			CElement child = null;
			try
			{
				if (shortName.Length > 0)
				{
					child = m_Children[shortName];
				}
			}
			catch (System.Exception) { }
			return child;
		}


		// add all items of the array to this branch
		public void AddElements(BrowseElement [] elems, CAddressSpace root)
		{
			foreach (BrowseElement elem in elems)
			{
				CElement newElem;
				// Only an item without children becomes a leaf; an item that has children is still
				// stored as a branch.
				if (!elem.HasChildren &&
					elem.IsItem)
				{
					newElem = new CLeaf(elem, this);
				}
				else
				{
					newElem = new CBranch(elem, this);
				}
				// store new item
				Add(newElem);
				// store element's ID
				root.Register(newElem);
			}
		}

		// store item in hash table
		private void Add(CElement newElem)
		{
			m_Children[newElem.Name] = newElem;
		}

		// to handle lazy browsing the first browse of 
		// child elements is postponed until it is really
		// requested by the client.
		public System.Collections.Generic.Dictionary<string, CElement> Children
		{
			get
			{
				// While IsBrowsed is false, every read asks the root to fetch the children again.
				if (!IsBrowsed) this.Root.GetChildren(this);
				return m_Children;
			}
		}
	}
}
