namespace Rt2XmlCmnSvr.Utilities
{
	/// <summary>
	/// Error Code helper class
	/// </summary>
	internal class ErrorCodes
	{
		#region Error Codes

		public const int S_OK                 = 0; // unsigned 0x00000000
		public const int S_FALSE              = 1; // unsigned 0x00000001
		/// <summary>
		/// The unchecked cast is needed because these hex literals exceed int.MaxValue. The high
		/// bit makes failure codes negative.
		/// </summary>
		public const int E_FAIL               = unchecked((int)0x80004005);
		public const int E_NOTIMPL            = unchecked((int)0x80004001);
		public const int E_OUTOFMEMORY        = unchecked((int)0x8007000E);
		public const int E_NETWORK_ERROR	  = unchecked((int)0x80010105);
		public const int E_BADTYPE            = unchecked((int)0xC0040004);
		/// <summary>
		/// Shares its value with E_UNKNOWN_ITEM_PATH, so comparisons cannot tell them apart. The
		/// same holds for the INVALID and READONLY/WRITEONLY pairs.
		/// </summary>
		public const int E_UNKNOWN_ITEM_NAME  = unchecked((int)0xC0040007); 
		public const int E_UNKNOWN_ITEM_PATH  = unchecked((int)0xC0040007); 
		public const int E_INVALID_ITEM_NAME  = unchecked((int)0xC0040008);
		public const int E_INVALID_ITEM_PATH  = unchecked((int)0xC0040008);
		public const int E_INVALID_FILTER     = unchecked((int)0xC0040009);
		/// <summary>
		/// The high bit is clear, so Succeeded treats this code as success.
		/// </summary>
		public const int S_UNSUPPORTEDRATE    = unchecked((int)0x0004000D);
		public const int E_RANGE              = unchecked((int)0xC004000B);
		public const int S_CLAMP              = unchecked((int)0x0004000E);
		public const int E_INVALID_PID        = unchecked((int)0xC0040203);
		public const int S_DATAQUEUEOVERFLOW  = unchecked((int)0x00040404);
		public const int E_READONLY           = unchecked((int)0xC0040006);
		public const int E_WRITEONLY          = unchecked((int)0xC0040006);

		#endregion

		/// <summary>
		/// Checks if an HRESULT indicates success.
		/// </summary>
		/// <param name="errorCode">HRESULT</param>
		/// <returns>true if HRESULT indicates success</returns>
		public static bool Succeeded(int errorCode)
		{
			// Only the sign bit decides. S_FALSE (1) succeeds, and E_FAIL (0x80004005 as a
			// negative int) fails.
			return errorCode < 0 ? false : true;
		}

		/// <summary>
		/// Checks is the an HRESULT indicates failure (for any reason).
		/// </summary>
		/// <param name="errorCode">HRESULT</param>
		/// <returns>true if the HRESULT indicates failure</returns>
		public static bool Failed(int errorCode)
		{
			return !Succeeded(errorCode);
		}
	}
}
