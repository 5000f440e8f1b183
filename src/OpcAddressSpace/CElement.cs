using System;
using System.Collections.Generic;

using OpcXml.Da10;

namespace Rt2XmlCmnSvr.OpcAddressSpace
{
	/// <summary>
	/// CElement is the base class for CBranch and CLeaf (scalar items)
	/// </summary>
	abstract class CElement
	{
		/// <summary>
		/// Null only for the top of the tree. Root climbs this chain, so the topmost branch must be
		/// a CAddressSpace.
		/// </summary>
		protected CBranch m_Parent								= null;
		protected BrowseElement m_OpcElement					= null;
		/// <summary>
		/// Holds only properties the root resolved through GetProperty, in the order of
		/// opcElem.Properties; unknown ones are not kept.
		/// </summary>
		protected List<CProperty> m_Properties					= new List<CProperty>();

		public CElement(BrowseElement opcElem, CBranch parent)
		{
			// for having access to root object
			m_Parent = parent;

			// hold properties
			m_OpcElement = opcElem;

			// Root walks m_Parent, so it must be assigned before this line. The element registers
			// before its properties are added.
			CAddressSpace root = this.Root;

			// if Itemname exists, update IDs Collection
			if (root != null) root.Register(this);

			// A null Properties list leaves m_Properties empty, and GetPropertyTypes then returns
			// three nulls.
			if (opcElem.Properties != null)
			{
				foreach (ItemProperty property in opcElem.Properties)
				{
					CProperty p = root.GetProperty(property);
					// A null result drops that property, so positions here can differ from
					// positions in opcElem.Properties.
					if (p != null)
					{
						// store opc properties of CElement
						Add(p);
					}
				}
			}
		}

			// return the short name
		public String Name
		{ 
			get { return m_OpcElement.Name; }
		}

		// return the Item ID
		public virtual String ID
		{ 
			get { return ""; }
		}

		// return the ItemName (ohne Path)
		public String ItemName
		{ 
			get { return m_OpcElement.ItemName; }
		}

		// return the ItemPath
		public String ItemPath
		{ 
			get { return m_OpcElement.ItemPath; }
		}

		// return the Parent BranchNode
		public CBranch Parent
		{ 
			get { return m_Parent; }
		}

		// return the Root Node
		public CAddressSpace Root
		{ 
			get
			{
				// find root object
				CBranch startElem = this.Parent;
				// Climbs to the branch with no parent. An element created without a parent is
				// treated as the root itself.
				while (startElem != null)
				{
					if (startElem.Parent != null) 
					{
						startElem = startElem.Parent;
					}
					else
					{
						break;
					}
				}
				if (startElem == null) 
					startElem = (CBranch)this;

				// Throws InvalidCastException when the topmost branch is not a CAddressSpace.
				return (CAddressSpace)startElem;
			}
		}

		// return the Data Type of the Item or zero
		public System.Int32 DataType
		{ 
			get
			{
				return 0;
			}
		}

		// return the Access Right of the Item or zero
		public System.Int32 AccessRight
		{ 
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Fills three parallel arrays in m_Properties order. For example, two properties give
		/// int[2] codes, short[2] types and string[2] descriptions. With no properties all three
		/// stay null, not empty arrays.
		/// </summary>
		public void GetPropertyTypes(out System.Object AttributeIDs,
									 out System.Object VarTypes,
									 out System.Object Descriptions)
		{
			AttributeIDs = null;
			VarTypes = null;
			Descriptions = null;

			if (m_Properties.Count > 0)
			{
				int [] propIDs = new int[m_Properties.Count];
				short [] propTypes = new short[m_Properties.Count];
				string [] propDescs = new string[m_Properties.Count];
				for (int propIx = 0; propIx < m_Properties.Count; propIx++)
				{
					CProperty ppty = m_Properties[propIx];
					propIDs[propIx] = ppty.Code;
					// Narrowed to short to match the VarTypes array handed to the caller.
					propTypes[propIx] = (short)ppty.DataType;
					propDescs[propIx] = ppty.Description;
				}
				AttributeIDs = propIDs;
				VarTypes = propTypes;
				Descriptions = propDescs;
			}
		}

		// interface for generic delegation from service object to
		// CAddressSpace
		public string FullPath
		{
			// Walks to the root on every call, so the cost grows with the depth of the tree.
			get { return this.Root.ElemFullPath(this); }
		}

		abstract public bool IsNode();
		abstract public bool IsLeaf();

		private void Add(CProperty newProperty)
		{
			m_Properties.Add(newProperty);
		}
	}
}
