using System;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.Core;

namespace NationalInstruments.MXLC
{

	// careful with struct sizes!
	[StructLayout(LayoutKind.Sequential)]
	internal struct nierr_Status
	{
		public int code;
		public UInt32 capacity;
		/// <summary>
		/// The native side calls this delegate to grow the json buffer; it must stay alive as long
		/// as the struct is in use.
		/// </summary>
		public nierr_ReallocJson reallocJson;
		public IntPtr json;
		
		public nierr_Status(nierr_ReallocJson callback)
		{
			code = 0;
			capacity = 0;
			reallocJson = callback;
			json = IntPtr.Zero;
		}
	}

	/// <summary>
	/// Creates new <see cref="NIErrStatus"/>
	/// </summary>
	internal class NIErrStatus : Disposable
	{ 
		public nierr_Status internalStatus;
		/// <summary>
		/// Requests above this are refused by ReallocCallback.
		/// </summary>
		internal const int MAX_JSON_CAPACITY = Int32.MaxValue;
		internal const int MIN_JSON_SIZE = 512;
		private OnError onError;

		internal static readonly Byte[] INITIAL_JSON = Encoding.UTF8.GetBytes("{}");
		/// <summary>
		/// Written at the last byte of the buffer; SetJsonBuffer zero-fills the bytes between the
		/// payload and that last byte, which end the string.
		/// </summary>
		internal static readonly Byte JSON_TERM_CHAR = Encoding.UTF8.GetBytes("J")[0];

		/// <summary>
		/// Constructs a new <see cref="NIErrStatus"/>.
		/// </summary>
		public NIErrStatus() : this(null)
		{ }

		/// <summary>
		/// Constructs a new <see cref="NIErrStatus"/>.
		/// </summary>
		/// <param name="callOnError">Error handler.  Null = no error handler (default).</param>
		public NIErrStatus(OnError callOnError)
		{
			internalStatus = new nierr_Status(ReallocCallback);
			onError = callOnError;
		}

		internal nierr_Status GetCStatus()
		{
			return internalStatus;
		}

		/// <summary>
		/// Resets <see cref="NIErrStatus"/> to its default value.  Like Dispose(),
		/// except the object may be reused after this call.
		/// </summary>
		public void Reset()
		{
			// Frees the buffer but keeps the realloc callback, so the object can be used again.
			DeallocJson(ref internalStatus);
			internalStatus.code = 0;
		}

		public void Clear()
		{
			internalStatus.code = 0;
			// An empty value writes "{}", not an empty buffer.
			SetJsonBuffer("");
		}

		/// <summary>
		/// Assigns a new status code.  Assigning a warning or error overrides any
		/// previous warning or error, however, assigning a warning cannot override
		/// an error.  To overcome this limitation, reset the object first.
		/// </summary>
		/// <param name="code">New status code.</param>
		/// <returns>True if code was successfully assigned, false if it will not override existing state.</returns>
		public bool SetCode(int code)
		{
			if (AssignmentAllowed(code))
			{
				internalStatus.code = code;
				SetJsonBuffer("");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Assigns another status.  Assigning a warning or error overrides any
		/// previous warning or error, however, assigning a warning cannot override
		/// an error.  To overcome this limitation, reset the object first.
		/// </summary>
		/// <param name="other"><see cref="NIErrStatus"/> to deep copy.</param>
		/// <param name="success">Find out if JSON assignment succeeded or not.</param>
		/// <returns>True if other was successfully assigned, false if it will not override existing state.</returns>
		public bool Assign(NIErrStatus other, ref bool success)
		{
			if (SetCode(other.GetCode()))
			{
				success = SetJsonBuffer(other.GetJson());
				return true;
			}
			return false;
		}

		/// <summary>
		/// Assigns another status.  Assigning a warning or error overrides any
		/// previous warning or error, however, assigning a warning cannot override
		/// an error.  To overcome this limitation, reset the object first.
		/// </summary>
		/// <param name="other"><see cref="NIErrStatus"/> to deep copy.</param>
		/// <returns>True if other was successfully assigned, false if it will not override existing state.</returns>
		public bool Assign(NIErrStatus other)
		{
			bool ignoreSuccess = true;
			return Assign(other, ref ignoreSuccess);
		}
		
		/// <summary>
		/// Gets this object's nonzero code.
		/// </summary>
		/// <returns>Instance's non-zero code.</returns>
		public int GetCode()
		{
			return internalStatus.code;
		}
		
		/// <summary>
		/// Gets this object's JSON payload.
		/// </summary>
		/// <returns>Instance's JSON payload.</returns>
		public String GetJson()
		{
			if (internalStatus.capacity == 0)
				return "";

			byte[] tmp = new byte[internalStatus.capacity];
			Marshal.Copy(internalStatus.json, tmp, 0, tmp.Length);

			// find the end of the nul-terminated string
			int jsonLen = 0;
			// Stops at the first zero byte or one byte short of capacity, so the final terminator
			// byte is never returned as text.
			for (; jsonLen < (internalStatus.capacity-1) && tmp[jsonLen]!= 0; ++jsonLen);

			return Encoding.UTF8.GetString(tmp, 0, jsonLen);
		}

		/// <summary>
		/// Calculates whether code produced by NI C API functions can be set, given the current state.
		/// </summary>
		/// <param name="code">Code from an NI C API function call.</param>
		/// <returns>True if this code would override status.</returns>
		public bool AssignmentAllowed(int code)
		{
			// Can we override something we currently have?
			// These are our assignment rules:
			// * negative codes (errors) always override non-negative codes (success/warning)
			// * zero codes (success) never override any others
			// * positive codes (warning) always override zero codes (success)
			return (code < 0 && this.internalStatus.code >= 0) || (code > 0 && this.internalStatus.code == 0);
		}

		/// <summary>
		/// Calculates whether this object's state is success (zero).
		/// </summary>
		/// <returns>True if success.</returns>
		public bool IsSuccess()
		{
			return internalStatus.code == 0;
		}

		/// <summary>
		/// Calculates whether this object's state is fatal (negative).
		/// </summary>
		/// <returns>True if error.</returns>
		public bool IsFatal()
		{
			return internalStatus.code < 0;
		}

		/// <summary>
		/// Calculates whether this object's state is not fatal (non-negative).
		/// </summary>
		/// <returns>True if success or warning.</returns>
		public bool IsNotFatal()
		{
			return !IsFatal();
		}

		/// <summary>
		/// Calculates whether this object's state is warning (positive).
		/// </summary>
		/// <returns>True if warning.</returns>
		public bool IsWarning()
		{
			return internalStatus.code > 0;
		}

		/// <summary>
		/// Calculates whether this object's state is not a warning (non-positive).
		/// </summary>
		/// <returns>True if success or error.</returns>
		public bool IsNotWarning()
		{
			return !IsWarning();
		}

		public bool SetJsonBuffer(String newValue)
		{
			byte[] tmpValue;
			if (String.IsNullOrEmpty(newValue))
			{
				tmpValue = INITIAL_JSON;
			}
			else
			{
				tmpValue = Encoding.UTF8.GetBytes(newValue);
			}
			
			// If the destination is too small, this performs a realloc.
			// Reserve an extra 2 bytes for nul termination.
			if (tmpValue.Length > (int)(internalStatus.capacity-2)
			    &&
			    !internalStatus.reallocJson(ref internalStatus, (UInt32)(tmpValue.Length+2)))
			{
				return false;
			}
			// copy the new string
			for (int idx = 0; idx < internalStatus.capacity; idx++)
			{
				byte tmpByte = 0;
				if (idx < tmpValue.Length)
				{
					// Copy each byte from tmpValue
					tmpByte = tmpValue[idx];
				}
				else if (idx == (internalStatus.capacity-1))
				{
					// Write nul-termination if necessary
					tmpByte = JSON_TERM_CHAR;
				}
				Marshal.WriteByte(internalStatus.json, idx, tmpByte);
			}

			return true;
		}

		protected override void DisposeUnmanagedResources()
		{
			// The handler runs only for negative codes, before the buffer is freed so it can still
			// read the JSON.
			if (onError != null && IsFatal())
			{
				onError(this);
			}
			DeallocJson(ref internalStatus);
		}



		/// <summary>
		/// Rounds up to a power of two with a floor of 512: 513 gives 1024, 1024 stays 1024, 700
		/// gives 1024.
		/// </summary>
		private static UInt32 CalcDescSizeToAllocate(UInt32 size)
		{
			if (size <= MIN_JSON_SIZE)
			{
				return MIN_JSON_SIZE;
			}
			size--;
			size |= size >> 1;
			size |= size >> 2;
			size |= size >> 4;
			size |= size >> 8;
			size |= size >> 16;
			size++;

			return size;
		}

		internal static void DeallocJson(ref nierr_Status s)
		{
			if (s.capacity > 0)
			{
				Marshal.FreeHGlobal(s.json);
			}
			s.capacity = 0;
			s.json = IntPtr.Zero;
		}

		internal static bool ReallocCallback(ref nierr_Status s, UInt32 size)
		{
			try
			{
				// Size zero means free; a request not above the current capacity succeeds without
				// change.
				if (size == 0)
				{
					DeallocJson(ref s);
					return true;
				}
				else if (size <= s.capacity)
				{
					return true;
				}
				else if (size > MAX_JSON_CAPACITY)
				{
					return false;
				}
				size = CalcDescSizeToAllocate(size);

				int i = 0;
				if (s.capacity == 0)
				{
					// A new buffer starts as "{}" followed by zeros.
					s.json = Marshal.AllocHGlobal((int)size);
					// Write "{}" and fill in with zeros
					for (int idx = 0; idx < INITIAL_JSON.Length; idx++)
					{
						Marshal.WriteByte(s.json, idx, INITIAL_JSON[idx]);
					}
					i = INITIAL_JSON.Length;
				}
				else
				{
					s.json = Marshal.ReAllocHGlobal(s.json, (IntPtr)size);
					// start filling in zeros from the old position of the nul-terminator
					i = (int)s.capacity-1;
				}
				// Fill in with nul characters, usually just appends.
				for (; i < size; ++i)
				{
					Marshal.WriteByte(s.json, i, 0);
				}
				// write the nul terminator
				Marshal.WriteByte(s.json, (int)size-1, JSON_TERM_CHAR);
				s.capacity = size;
			}
			catch (OutOfMemoryException)
			{
				return false;
			}
			return true;
		}

	}

}
