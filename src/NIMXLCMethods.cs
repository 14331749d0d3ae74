/*
 * Binds the native terminal adaptor library through P/Invoke and wraps its session, device
 * container and terminal container pointers in SafeHandle types, so each native object is
 * destroyed through its own destroy entry point when the handle is disposed or finalized. Devices
 * and terminals are walked with a begin, isEnd, next protocol on raw iterator pointers, and string
 * getters return native UTF-8 pointers that the managed wrappers decode with ConvertUTF8. Calls
 * that can fail take a nierr_Status by reference, whose sequential layout and realloc callback let
 * the native side report a code and grow the JSON buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.MXLC
{
	/// <summary>
	/// A zero pointer means invalid, so the parameterless constructor yields an invalid handle,
	/// which MXLCSession.CreateSession stores when the library cannot be loaded and later checks
	/// through IsInvalid.
	/// </summary>
	internal class SessionHandle : SafeHandle
	{
		internal SessionHandle() : this(IntPtr.Zero) { }
		internal SessionHandle(IntPtr handle) : base(handle, true) { }
		public override bool IsInvalid
		{
			get { return handle == IntPtr.Zero; }
		}
		/// <summary>
		/// SafeHandle calls this only for a valid handle and at most once; zeroing the field
		/// afterwards keeps IsInvalid true so the session is not destroyed twice.
		/// </summary>
		protected override bool ReleaseHandle()
		{
			NIMXLCMethods.DestroySession(base.handle);
			base.handle = IntPtr.Zero;
			return true;
		}
	}

	/// <summary>
	/// Returned by GetDeviceContainer; the private parameterless constructor is there for the
	/// marshaler, which needs one to build SafeHandle return values.
	/// </summary>
	internal class DeviceContainerHandle : SafeHandle
	{
		private DeviceContainerHandle() : this(IntPtr.Zero) { }
		internal DeviceContainerHandle(IntPtr handle) : base(handle, true) { }
		public override bool IsInvalid
		{
			get { return handle == IntPtr.Zero; }
		}
		protected override bool ReleaseHandle()
		{
			NIMXLCMethods.DeviceContainer_destroy(base.handle);
			base.handle = IntPtr.Zero;
			return true;
		}
	}

	/// <summary>
	/// Returned per device by DeviceIterator_getTerminalContainer; MXLCSession holds each one in a
	/// using block, so its native container is destroyed once that device's terminals have been
	/// read.
	/// </summary>
	internal class TerminalContainerHandle : SafeHandle
	{
		private TerminalContainerHandle() : this(IntPtr.Zero) { }
		internal TerminalContainerHandle(IntPtr handle) : base(handle, true) { }
		public override bool IsInvalid
		{
			get { return handle == IntPtr.Zero; }
		}
		protected override bool ReleaseHandle()
		{
			NIMXLCMethods.TerminalContainer_destroy(base.handle);
			base.handle = IntPtr.Zero;
			return true;
		}
	}

	internal static class NIMXLCMethods
	{
		/// <summary>
		/// If this DLL cannot be found, the first call throws DllNotFoundException, which
		/// MXLCSession.CreateSession catches.
		/// </summary>
		internal const String LibraryName = "nimxlcTerminalAdaptor.dll";
	
		/// <summary>
		/// The hostname is marshaled as an ANSI string; MXLCSession passes an empty one.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_createSession", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public extern static SessionHandle CreateSession(String hostname, ref nierr_Status status);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_destroySession", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public extern static void DestroySession(IntPtr session);
	
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_refreshTerminalCache", CallingConvention = CallingConvention.Cdecl)]
		public extern static void RefreshTerminalCache(SessionHandle session, ref nierr_Status cStatus);
		/// <summary>
		/// The native function returns a one-byte bool, and I1 is needed because default Boolean
		/// return marshaling reads four bytes.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_hasTerminalInformationChanged", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		public extern static Boolean HasTerminalInformationChanged(SessionHandle session, UInt32 systemChangeNumber, ref nierr_Status cStatus);
		/// <summary>
		/// MXLCSession reads this number before refreshing and later passes it back to
		/// HasTerminalInformationChanged to ask whether anything changed since then.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_getSystemChangeNumber", CallingConvention = CallingConvention.Cdecl)]
		public extern static UInt32 GetSystemChangeNumber(SessionHandle session, ref nierr_Status cStatus);
	
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_getDeviceContainer", CallingConvention = CallingConvention.Cdecl)]
		public extern static DeviceContainerHandle GetDeviceContainer(SessionHandle session, ref nierr_Status cStatus);
		/// <summary>
		/// Begin returns an iterator pointer; callers test isEnd against the same container before
		/// each read and pass the pointer by reference to next, which replaces it with the
		/// following position.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceContainer_begin", CallingConvention = CallingConvention.Cdecl)]
		public extern static IntPtr DeviceContainer_begin(DeviceContainerHandle container);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_next", CallingConvention = CallingConvention.Cdecl)]
		public extern static void DeviceIterator_next(ref IntPtr iterator);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_getTerminalContainer", CallingConvention = CallingConvention.Cdecl)]
		public extern static TerminalContainerHandle DeviceIterator_getTerminalContainer(DeviceContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);
		/// <summary>
		/// Returns a pointer to a nul-terminated UTF-8 string; DeviceIterator_getDeviceName below
		/// decodes it.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_getDeviceName", CallingConvention = CallingConvention.Cdecl)]
		public extern static IntPtr DeviceIterator_getDeviceNameRaw(DeviceContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_supportsOnBoardClock", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		public extern static Boolean DeviceIterator_supportsOnBoardClock(DeviceContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_isEnd", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		public extern static Boolean DeviceIterator_isEnd(DeviceContainerHandle container, IntPtr iterator);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceContainer_destroy", CallingConvention = CallingConvention.Cdecl)]
		public extern static void DeviceContainer_destroy(IntPtr container);
	
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalContainer_begin", CallingConvention = CallingConvention.Cdecl)]
		public extern static IntPtr TerminalContainer_begin(TerminalContainerHandle container);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalIterator_next", CallingConvention = CallingConvention.Cdecl)]
		public extern static void TerminalIterator_next(ref IntPtr iterator);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalIterator_isEnd", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		public extern static Boolean TerminalIterator_isEnd(TerminalContainerHandle container, IntPtr iterator);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalContainer_destroy", CallingConvention = CallingConvention.Cdecl)]
		public extern static void TerminalContainer_destroy(IntPtr container);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalIterator_getTerminalName", CallingConvention = CallingConvention.Cdecl)]
		public extern static IntPtr TerminalIterator_getTerminalNameRaw(TerminalContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);
		[DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalIterator_getVisibility", CallingConvention = CallingConvention.Cdecl)]
		public extern static IntPtr TerminalIterator_getVisibilityRaw(TerminalContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);

		/// <summary>
		/// Decodes the raw name so callers get a managed string.
		/// </summary>
		public static String DeviceIterator_getDeviceName(DeviceContainerHandle container, IntPtr iterator, ref nierr_Status cStatus)
		{
			return ConvertUTF8(DeviceIterator_getDeviceNameRaw(container, iterator, ref cStatus));
		}

		public static String TerminalIterator_getTerminalName(TerminalContainerHandle container, IntPtr iterator, ref nierr_Status cStatus)
		{
			return ConvertUTF8(TerminalIterator_getTerminalNameRaw(container, iterator, ref cStatus));
		}

		/// <summary>
		/// MXLCSession compares the result with "public" and "advanced" and ignores terminals with
		/// any other visibility.
		/// </summary>
		public static String TerminalIterator_getVisibility(TerminalContainerHandle container, IntPtr iterator, ref nierr_Status cStatus)
		{
			return ConvertUTF8(TerminalIterator_getVisibilityRaw(container, iterator, ref cStatus));
		}

		/// <summary>
		/// Counts bytes up to the first nul, copies exactly that many into a managed array and
		/// decodes it as UTF-8; a nul in the first byte gives len 0 and an empty string.
		/// </summary>
		public static String ConvertUTF8(IntPtr rawUtf8)
		{
			UInt32 len = 0;
			// The count is in bytes, not characters: the bytes 'a', 0xC3, 0xA9, 0 give len 3 and
			// decode to two characters, "aé".
			while (Marshal.ReadByte(rawUtf8,(int)len) != 0)
			{
				len++;
			}
			byte[] rawBytes = new byte[len];
			// The bytes are copied out first because Encoding.UTF8.GetString works on a managed
			// array, not on a native pointer.
			Marshal.Copy(rawUtf8, rawBytes, 0, rawBytes.Length);
			return Encoding.UTF8.GetString(rawBytes);
		}
	}
}
