using System;

using OpcXml;
using OpcXml.Da10;

using Rt2XmlCmnSvr.Utilities;

namespace Rt2XmlCmnSvr.OpcAddressSpace
{
	class CProperty
	{
		// AttributeID
		private System.Int32 m_Code = -1; 

		// Description required for browse properties
		private System.String m_Description = "";

		// Type ist VarType for the value of the ID
		private Opc.Da.PropertyID m_ID;
		private System.Runtime.InteropServices.VarEnum m_Type;
		private System.Object m_Value;

		public CProperty(Opc.Da.ItemProperty opcProperty, System.Int32 propCode)
		{
			m_ID          = opcProperty.ID;
			m_Code        = propCode;
			m_Description = opcProperty.Description;
			// The first constructor converts the .NET data type to a VarEnum and takes the code
			// from the caller.
			m_Type        = Rt2XmlCmnSvr.Utilities.Converter.DataType(opcProperty.DataType);
			m_Value       = opcProperty.Value;
		}

		public CProperty(Opc.Da.PropertyDescription opcProperty, System.Runtime.InteropServices.VarEnum ty)
		{
			m_ID			= opcProperty.ID;
			// Here the code always equals the property ID's code, and m_Value stays null.
			m_Code			= opcProperty.ID.Code;
			m_Description	= opcProperty.Name;
			m_Type			= ty;
		}

		// return AttributeID
		public Opc.Da.PropertyID ID
		{ 
			get { return m_ID; }
		}

		// return AttributeID code
		public System.Int32 Code
		{ 
			get { return m_Code; }
		}

		// return the name of the ID
		public System.String Name
		{ 
			// Comes from the property ID, not from the description.
			get { return m_ID.Name.Name; }
		}

		// return Description
		public System.String Description
		{ 
			get { return m_Description; }
		}

		// return EnumVarType
		public System.Runtime.InteropServices.VarEnum DataType
		{ 
			get { return m_Type; }
		}
	}
}
