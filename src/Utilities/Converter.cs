/*
 * Translates between OPC SDK and XML types and the codes used on the runtime side. It covers .NET
 * types to COM variant types, access-right properties, quality codes, result IDs to HRESULT
 * values, and those values onward to two other code sets. IVar2Data combines the result, quality
 * and timestamp conversions to unpack one XML item value. PropertyValue sends a property to the
 * matching converter by its ID code. All members are static, and the good and bad quality codes
 * are computed once in the static constructor and reused as defaults.
 */
using System;

using OpcXml.Da10;

using Siemens.MELBOURNE_Lib;

namespace Rt2XmlCmnSvr.Utilities
{
	class Converter
	{
		static public short m_IvarQualityGood;
		static public short m_IvarQualityBad;

		static Converter()
		{
			m_IvarQualityGood = Opc.Da.Quality.Good.GetCode();
			m_IvarQualityBad = Opc.Da.Quality.Bad.GetCode();
		}

		#region Rt Data types to Com Variant type
		/// <summary>
		/// used to convert RT data type to OPC Xml/Com variant types
		/// </summary>
		/// <param name="ty"></param>
		/// <returns></returns>
		static public System.Runtime.InteropServices.VarEnum DataType(Type ty)
		{
			// Matching is by exact type equality, so any type not listed, such as List<int> or a
			// null type, yields VT_EMPTY.
			System.Runtime.InteropServices.VarEnum result = System.Runtime.InteropServices.VarEnum.VT_EMPTY;

			// scalar
			if (ty == typeof(bool))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_BOOL;
			}
			else if (ty == typeof(byte))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_UI1;
			}
			else if (ty == typeof(sbyte))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_I1;
			}
			else if (ty == typeof(DateTime))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_DATE;
			}
			else if (ty == typeof(decimal))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_DECIMAL;
			}
			else if (ty == typeof(double))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_R8;
			}
			else if (ty == typeof(TimeSpan))
			{
				// TimeSpan shares VT_DATE with DateTime, so the result alone cannot tell the two
				// apart.
				result = System.Runtime.InteropServices.VarEnum.VT_DATE;
			}
			else if (ty == typeof(float))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_R4;
			}
			else if (ty == typeof(Type))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ERROR;
			}
			else if (ty == typeof(int))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_I4;
			}
			else if (ty == typeof(System.Int64))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_I8;
			}
			else if (ty == typeof(short))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_I2;
			}
			else if (ty == typeof(string))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_BSTR;
			}
			else if (ty == typeof(uint))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_UI4;
			}
			else if (ty == typeof(ulong))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_UI8;
			}
			else if (ty == typeof(ushort))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_UI2;
			}
			else if (ty == typeof(System.Runtime.InteropServices.CurrencyWrapper))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_CY;
			}
			else if (ty == typeof(object))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_VARIANT;
			}
			//
			// Array
			//
			else if (ty == typeof(bool[]))
			{
				// Array types combine the VT_ARRAY flag with the element variant type; double[]
				// gives VT_ARRAY | VT_R8, which is 0x2000 | 5 = 0x2005.
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_BOOL;
			}
			else if (ty == typeof(sbyte[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_I1;
			}
			else if (ty == typeof(byte[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_UI1;
			}
			else if (ty == typeof(DateTime[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_DATE;
			}
			else if (ty == typeof(decimal[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_DECIMAL;
			}
			else if (ty == typeof(double[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_R8;
			}
			else if (ty == typeof(float[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_R4;
			}
			else if (ty == typeof(int[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_I4;
			}
			else if (ty == typeof(System.Int64[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_I8;
			}
			else if (ty == typeof(short[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_I2;
			}
			else if (ty == typeof(string[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_BSTR;
			}
			else if (ty == typeof(ulong[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_UI8;
			}
			else if (ty == typeof(uint[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_UI4;
			}
			else if (ty == typeof(ushort[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_UI2;
			}
			else if (ty == typeof(System.Runtime.InteropServices.CurrencyWrapper[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_CY;
			}
			else if (ty == typeof(object[]))
			{
				result = System.Runtime.InteropServices.VarEnum.VT_ARRAY | System.Runtime.InteropServices.VarEnum.VT_VARIANT;
			}

			return result;
		}
		#endregion

		#region AccessRight_SDK2INS
		static public __MIDL___MIDL_itf_MelbReg_0216_0002 AccessRights(Opc.Da.ItemProperty property)
		{
			// Only the exact values readable, readWritable and writable are mapped; any other
			// value leaves INS_ACCESSRIGHTS_NOTHING.
			__MIDL___MIDL_itf_MelbReg_0216_0002 result = __MIDL___MIDL_itf_MelbReg_0216_0002.INS_ACCESSRIGHTS_NOTHING;

			if (Opc.Da.accessRights.readable == (Opc.Da.accessRights)property.Value)
			{
				result = __MIDL___MIDL_itf_MelbReg_0216_0002.INS_ACCESSRIGHTS_READABLE;
			}
			else if (Opc.Da.accessRights.readWritable == (Opc.Da.accessRights)property.Value)
			{
				result = __MIDL___MIDL_itf_MelbReg_0216_0002.INS_ACCESSRIGHTS_READWRITEABLE;
			}
			else if (Opc.Da.accessRights.writable == (Opc.Da.accessRights)property.Value)
			{
				result = __MIDL___MIDL_itf_MelbReg_0216_0002.INS_ACCESSRIGHTS_WRITEABLE;
			}

			return result;
		}
		#endregion

		#region Quality_SDK2INS
		static public short Quality(Opc.Da.Quality quality)
		{
			return quality.GetCode();
		}

		#endregion

		#region Quality_SDK2INS
		static public short Quality(OpcXml.Da10.OPCQuality quality)
		{
			// The XML quality is turned into an SDK quality first, so both overloads produce their
			// code through the same GetCode call.
			return Converter.Quality(OpcXml.Da10.Request.GetQuality(quality));
		}

		#endregion

		#region Quality IVar2
		/// <summary>
		/// Under the standard quality layout the top bits 0xC0 are zero for bad quality, and the
		/// second test spares the last-known-value subcode. For 0x15, the 0xC0 bits are 0 and the
		/// 0xFC bits are 0x14, so the value is kept. For 0x04, the 0xFC bits give 0x04, so it is
		/// discarded. Any quality with a top bit set is kept.
		/// </summary>
		static bool DiscardValue(short iVarQos)
		{
			// bad quality, except bad with last known value
			return ((iVarQos & 0xC0) == 0) && ((iVarQos & 0xFC) != 0x14);
		}

		#endregion

		#region Data IVar2
		static public void IVar2Data(
			OpcXml.Da10.ItemValue itemValue,
			out object value,
			out short quality,
			out System.DateTime ts,
			out int errorCode)
		{
			// These defaults are what a failing result code returns: a null value, the bad quality
			// code and the minimum DateTime in UTC; only the error code reflects the input.
			value = null;
			quality = m_IvarQualityBad;
			ts = System.DateTime.MinValue.ToUniversalTime();
			errorCode = (int)HResult(OpcXml.Da10.Request.GetResultID(itemValue.ResultID));

			if (ErrorCodes.Succeeded(errorCode))
			{
				if (itemValue.Quality != null)
				{
					quality = Converter.Quality(itemValue.Quality);

					// discard value of bad quality
					if (!DiscardValue(quality))
					{
						value = itemValue.Value;
					}
				}
				else
				{
					// A missing quality counts as good, and the value is passed through without
					// the discard test.
					quality = m_IvarQualityGood;
					value = itemValue.Value;
				}

				// The timestamp is taken only when flagged as specified; otherwise the minimum
				// date set above remains.
				if (itemValue.TimestampSpecified)
				{
					ts = itemValue.Timestamp.ToUniversalTime();
				}
			}
		}
		#endregion

		#region PropertyValue
		/// <summary>
		/// convert properties from SDK to INS property
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		static public object PropertyValue(Opc.Da.ItemProperty property)
		{
			// Every branch below assigns result, so this placeholder object is never returned.
			object result = new object();

			// Data Type
			if (property.ID.Code == Opc.Da.PropertyDescription.DATATYPE.ID.Code)
			{
				// The variant type is returned as a short; a property value of typeof(int) gives
				// VT_I4, which is 3.
				result = (short)Rt2XmlCmnSvr.Utilities.Converter.DataType((Type)property.Value);
			}
			// Access Right
			else if (property.ID.Code == Opc.Da.PropertyDescription.ACCESSRIGHTS.ID.Code)
			{
				result = Rt2XmlCmnSvr.Utilities.Converter.AccessRights(property);
			}
			// Quality
			else if (property.ID.Code == Opc.Da.PropertyDescription.QUALITY.ID.Code)
			{
				// A missing quality value yields null rather than a code.
				if (property.Value != null)
				{
					result = Rt2XmlCmnSvr.Utilities.Converter.Quality((Opc.Da.Quality)property.Value);
				}
				else
				{
					result = null;
				}
			}
			else
			{
				// Any other property value is passed through, with DateTime values converted to
				// UTC first.
				if (property.Value is DateTime)
				{
					result = ((DateTime)property.Value).ToUniversalTime();
				}
				else
				{
					result = property.Value;
				}
			}

			return result;
		}
		#endregion

		#region HResult codes
		/// <summary>
		/// Convert a Opc.ResultID object to a 32 bit result code HResult
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		static public long HResult(Opc.ResultID result)
		{
			// Results are compared by name, and path errors fold into the item-name codes, so
			// E_UNKNOWN_ITEM_PATH returns E_UNKNOWN_ITEM_NAME.
			if (result.Name == Opc.ResultID.S_OK.Name) return ErrorCodes.S_OK;
			if (result.Name == Opc.ResultID.S_FALSE.Name) return ErrorCodes.S_FALSE;
			if (result.Name == Opc.ResultID.E_FAIL.Name) return ErrorCodes.E_FAIL;
			if (result.Name == Opc.ResultID.E_OUTOFMEMORY.Name) return ErrorCodes.E_OUTOFMEMORY;
			if (result.Name == Opc.ResultID.Da.E_BADTYPE.Name) return ErrorCodes.E_BADTYPE;
			if (result.Name == Opc.ResultID.Da.E_UNKNOWN_ITEM_NAME.Name) return ErrorCodes.E_UNKNOWN_ITEM_NAME;
			if (result.Name == Opc.ResultID.Da.E_UNKNOWN_ITEM_PATH.Name) return ErrorCodes.E_UNKNOWN_ITEM_NAME;
			if (result.Name == Opc.ResultID.Da.E_INVALID_ITEM_NAME.Name) return ErrorCodes.E_INVALID_ITEM_NAME;
			if (result.Name == Opc.ResultID.Da.E_INVALID_ITEM_PATH.Name) return ErrorCodes.E_INVALID_ITEM_NAME;
			if (result.Name == Opc.ResultID.Da.E_INVALID_FILTER.Name) return ErrorCodes.E_INVALID_FILTER;
			if (result.Name == Opc.ResultID.Da.S_UNSUPPORTEDRATE.Name) return ErrorCodes.S_UNSUPPORTEDRATE;
			if (result.Name == Opc.ResultID.Da.E_RANGE.Name) return ErrorCodes.E_RANGE;
			if (result.Name == Opc.ResultID.Da.S_CLAMP.Name) return ErrorCodes.S_CLAMP;
			if (result.Name == Opc.ResultID.Da.E_INVALID_PID.Name) return ErrorCodes.E_INVALID_PID;
			if (result.Name == Opc.ResultID.Da.S_DATAQUEUEOVERFLOW.Name) return ErrorCodes.S_DATAQUEUEOVERFLOW;
			if (result.Name == Opc.ResultID.Da.E_READONLY.Name) return ErrorCodes.E_READONLY;
			if (result.Name == Opc.ResultID.Da.E_WRITEONLY.Name) return ErrorCodes.E_WRITEONLY;
			if (result.Name == Opc.ResultID.E_NETWORK_ERROR.Name) return ErrorCodes.E_NETWORK_ERROR;
			// This catch-all comes after the named checks so that listed success codes such as
			// S_FALSE keep their own value; any other success becomes S_OK and any other failure
			// E_FAIL.
			if (result.Succeeded()) return ErrorCodes.S_OK;

			return ErrorCodes.E_FAIL;
		}

		static public long HResult_Opc2INSInfo2(long opcCode)
		{
			long insCode;

			// Codes without a case pass through unchanged. The success codes S_CLAMP,
			// S_DATAQUEUEOVERFLOW and S_UNSUPPORTEDRATE are reported as E_FAIL here.
			switch (opcCode)
			{
				case ErrorCodes.E_BADTYPE:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.E_READONLY: // bad access rights
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.E_UNKNOWN_ITEM_NAME:
					// The unchecked cast makes the constant a negative int, which widens to a
					// negative long and survives the cast back to Int32 in the ref overload.
					insCode = unchecked((int)0xC0048101);
					break;
				case ErrorCodes.E_INVALID_ITEM_NAME:
					insCode = unchecked((int)0xC0048101);
					break;
				case ErrorCodes.E_INVALID_FILTER:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.E_RANGE:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.E_INVALID_PID:
					insCode = unchecked((int)0xC0048103);
					break;
				case ErrorCodes.S_CLAMP:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.S_DATAQUEUEOVERFLOW:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.S_UNSUPPORTEDRATE:
					insCode = ErrorCodes.E_FAIL;
					break;
				default:
					insCode = opcCode;
					break;
			}

			return insCode;
		}

		static public void HResult_Opc2INSInfo2(ref object errorCode)
		{
			// A boxed Int32 or Int64 is replaced by a new boxed result, while arrays are rewritten
			// element by element in place; any other type is left untouched.
			if (errorCode is System.Int32)
			{
				errorCode = (Int32)Converter.HResult_Opc2INSInfo2((Int32)errorCode);
			}
			else if (errorCode is System.Int32[])
			{
				Int32[] errors = (System.Int32[])errorCode;
				for (int i = 0; i < errors.Length; i++)
				{
					errors[i] = (Int32)Converter.HResult_Opc2INSInfo2(errors[i]);
				}
			}
			else if (errorCode is System.Int64)
			{
				errorCode = Converter.HResult_Opc2INSInfo2((Int64)errorCode);
			}
			else if (errorCode is System.Int64[])
			{
				Int64[] errors = (System.Int64[])errorCode;
				for (int i = 0; i < errors.Length; i++)
				{
					errors[i] = Converter.HResult_Opc2INSInfo2(errors[i]);
				}
			}
		}

		static public long HResult_Opc2IVar2(long opcCode)
		{
			long insCode;

			// This follows the same pass-through rule as HResult_Opc2INSInfo2 but maps to a
			// different target set. Bad type, read-only, unknown or invalid name and range each
			// get their own code, while invalid filter, invalid property ID and the listed success
			// codes become E_FAIL.
			switch (opcCode)
			{
				case ErrorCodes.E_BADTYPE:
					insCode = unchecked((int)0xC0048001);
					break;
				case ErrorCodes.E_READONLY: // bad access rights
					insCode = unchecked((int)0xC0048005);
					break;
				case ErrorCodes.E_UNKNOWN_ITEM_NAME:
					insCode = unchecked((int)0xC0048002);
					break;
				case ErrorCodes.E_INVALID_ITEM_NAME:
					insCode = unchecked((int)0xC0048002);
					break;
				case ErrorCodes.E_INVALID_FILTER:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.E_RANGE:
					insCode = unchecked((int)0xC0048008);
					break;
				case ErrorCodes.E_INVALID_PID:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.S_CLAMP:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.S_DATAQUEUEOVERFLOW:
					insCode = ErrorCodes.E_FAIL;
					break;
				case ErrorCodes.S_UNSUPPORTEDRATE:
					insCode = ErrorCodes.E_FAIL;
					break;
				default:
					insCode = opcCode;
					break;
			}

			return insCode;
		}

		static public void HResult_Opc2IVar2(ref object errorCode)
		{
			// Dispatches on the boxed type exactly like the HResult_Opc2INSInfo2 overload, so
			// callers can pass a single code or a whole array.
			if (errorCode is System.Int32)
			{
				errorCode = (Int32)Converter.HResult_Opc2IVar2((Int32)errorCode);
			}
			else if (errorCode is System.Int32[])
			{
				Int32[] errors = (System.Int32[])errorCode;
				for (int i = 0; i < errors.Length; i++)
				{
					errors[i] = (Int32)Converter.HResult_Opc2IVar2(errors[i]);
				}
			}
			else if (errorCode is System.Int64)
			{
				errorCode = Converter.HResult_Opc2IVar2((Int64)errorCode);
			}
			else if (errorCode is System.Int64[])
			{
				Int64[] errors = (System.Int64[])errorCode;
				for (int i = 0; i < errors.Length; i++)
				{
					errors[i] = Converter.HResult_Opc2IVar2(errors[i]);
				}
			}
		}
		#endregion

		#region AdjustValue

		static public void AdjustValue(ref object val)
		{
			// Null stays null, and types not matched below are returned unchanged.
			if (val == null) return;

			if (val.GetType() == Opc.Type.DATETIME)
			{
				// SpecifyKind only relabels the kind as UTC; the clock value itself is not
				// shifted.
				val = DateTime.SpecifyKind((DateTime)val, DateTimeKind.Utc);
			}
			else if (val.GetType() == Opc.Type.STRING)
			{
				string s = (string)val;
				// Strings are cut at the first zero character, so "AB" followed by a zero
				// character and "CD" becomes "AB"; strings without one keep the same instance.
				int index = s.IndexOf('\0');

				// zero termination found
				if (index >= 0)
				{
					s = s.Substring(0, index);
					val = s;
				}
			}
			else if (val.GetType() == Opc.Type.ARRAY_DATETIME)
			{
				DateTime[] t = (DateTime[])val;

				// The array is changed in place, so the caller's original array also ends up
				// holding the UTC-kind values.
				for (int i = 0; i < t.Length; i++)
				{
					t[i] = DateTime.SpecifyKind(t[i], DateTimeKind.Utc);
				}

				val = t;
			}
			else if (val.GetType() == Opc.Type.ARRAY_STRING)
			{
				string[] a = (string[])val;

				for (int i = 0; i < a.Length; i++)
				{
					string s = a[i];
					// Null elements get -1, which skips them as if they had no zero character.
					int index = (s != null) ? s.IndexOf('\0') : -1;

					// zero termination found
					if (index >= 0)
					{
						s = s.Substring(0, index);
						a[i] = s;
					}
				}

				val = a;
			}
		}
		#endregion
	}
}
