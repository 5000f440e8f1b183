using System;

using OpcXml.Da10;

namespace Rt2XmlCmnSvr.OpcAddressSpace
{
	/// <summary>
	/// CLeaf is the class for the leaf object of the address space. It presents
	/// the CProperty and descriptive informations of a scalar item
	/// </summary>
	class CLeaf : CElement
	{
		public CLeaf(BrowseElement opcElem, CBranch parent) : base (opcElem, parent)
		{
		}

		/// <summary>
		/// Unlike a branch, a leaf is identified by its runtime name, not by its full path.
		/// </summary>
		public override String ID
		{
			get { return Root.ElemRuntimeName(this); }
		}

		public override bool IsNode()
		{
			return false;
		}

		public override bool IsLeaf()
		{
			return true;
		}
	}
}
