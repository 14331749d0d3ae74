using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using NationalInstruments.Core;

namespace NationalInstruments.MXLC
{
	internal class MXLCSession : Disposable
	{
		/// <summary>
		/// Lazy gives one shared session per process, created on first access to Instance.
		/// </summary>
		private static readonly Lazy<MXLCSession> lazy =
			new Lazy<MXLCSession>(() => new MXLCSession());
	
		public static MXLCSession Instance 
		{
			get { return lazy.Value; }
		}

		private MXLCSession() { }

		/// <summary>
		/// volatile lets HaveTerminalsChanged and RefreshTerminalCache read the handle outside
		/// sessionLock once creation has finished.
		/// </summary>
		private volatile SessionHandle internalSession;
		private volatile UInt32 systemChangeNumber;
		/// <summary>
		/// Replaced whole by each successful refresh, never edited in place; readers get a copy
		/// under sessionLock.
		/// </summary>
		private SortedSet<DeviceInfo> devices = new SortedSet<DeviceInfo>();
		private readonly Object sessionLock = new Object();
		/// <summary>
		/// Separate from sessionLock so waiting on the creation task never holds the lock that
		/// CreateSession needs.
		/// </summary>
		private readonly Object sessionTaskLock = new Object();
		private Task createSessionTask = null;

		internal void CreateSession()
		{
			lock (sessionLock)
			{
				try
				{
					// Disposing the status runs LogNIErrStatus when the native call leaves a
					// negative code.
					using (var status = new NIErrStatus(LogNIErrStatus))
					{
						internalSession = NIMXLCMethods.CreateSession("", ref status.internalStatus);
					}
				}
				catch (DllNotFoundException)
				{
					// Set internal session to an invalid session handle
					// and this will be properly handled as "no terminals"
					internalSession = new SessionHandle();
				}
			}
		}
	
		public void InitializeSessionExactlyOnce(IScheduledActivityManager activityManager)
		{
			lock (sessionTaskLock)
			{
				// Only the first caller starts the task; later calls do nothing, so the session is
				// created at most once by this path.
				if (createSessionTask == null)
				{
					createSessionTask = InitializeSessionExactlyOnceAsync(activityManager);
				}
			}
		}
	
		private async Task InitializeSessionExactlyOnceAsync(IScheduledActivityManager activityManager)
		{
			// Execute the create session task in the background because this may take >100ms.
			// This allows us to defer the initialization time to right before the first call is made from Watchdog. 
			// Doing this in the background gives us headroom during the first Watchdog call and tests which
			// will not need to wait for the (relatively) long initial call
			await activityManager.ContinueOnBackground(Priority.BelowNormal, $"{nameof(InitializeSessionExactlyOnce)}Async");
			CreateSession();
		}
	
		public void WaitForCreateSessionTask()
		{
			lock(sessionTaskLock)
			{
				// Holding sessionTaskLock while waiting keeps a task from being started at the
				// same moment.
				if ((createSessionTask != null) && (!createSessionTask.IsCompleted))
				{
					AsyncHelpers.SynchronouslyWait(createSessionTask);
				}
			}
		}
	
		public Boolean HaveTerminalsChanged()
		{
			// make sure the creation thread has finished
			WaitForCreateSessionTask();
			// if we have no session handle, that means we've already decided
			// we have no MXLC library or service so we'll say nothing has changed
			if (internalSession.IsInvalid)
				return false;
			Boolean hasChanged=false;
			lock (sessionLock)
			{
				using (var status = new NIErrStatus(LogNIErrStatus))
				{
					// Compares against the number saved by the last successful refresh, so before
					// any refresh it is compared with zero.
					hasChanged = NIMXLCMethods.HasTerminalInformationChanged(
						internalSession, systemChangeNumber, ref status.internalStatus);
				}
			}
			return hasChanged;
		}
	
		public void RefreshTerminalCache()
		{
			// make sure creation thread has finished
			WaitForCreateSessionTask();
			// if we don't have a session handle, that means there's no MXLC library or service
			// don't go on
			if (internalSession.IsInvalid)
				return;
			lock(sessionLock)
			{
				using (var status = new NIErrStatus(LogNIErrStatus))
				{
					InternalRefreshTerminals(status);
				}
			}
		}
	

		public List<DeviceInfo> GetTerminalCache()
		{
			lock(sessionLock)
			{
				// Copy so callers can enumerate while a refresh swaps in a new set.
				return new List<DeviceInfo>(devices);
			}
		}

		public UInt32 GetSystemChangeNumber()
		{
			lock(sessionLock)
			{
				return systemChangeNumber;
			}
		}

		protected override void DisposeUnmanagedResources()
		{
			// Waits so a session still being created in the background is not missed and leaked.
			WaitForCreateSessionTask();
			if (!internalSession.IsInvalid)
			{
				internalSession.Dispose();
			}
		}

		/// <summary>
		/// Builds a new set and commits it only if no step left a negative code, so a failed
		/// refresh keeps the old devices and change number.
		/// </summary>
		private void InternalRefreshTerminals(NIErrStatus status)
		{
			// pre-conditions
			if (status.IsFatal())
			{
				return ;
			}

			UInt32 sysChangeNumber;
			// Read before refreshing, so a change that happens during the refresh leaves a newer
			// number and is reported next time.
			sysChangeNumber = NIMXLCMethods.GetSystemChangeNumber(internalSession, ref status.internalStatus);
			if (status.IsFatal())
			{
				return ;
			}
			NIMXLCMethods.RefreshTerminalCache(internalSession, ref status.internalStatus);
			if (status.IsFatal())
			{
				return ;
			}
			var newDevices=new SortedSet<DeviceInfo>();
			using (DeviceContainerHandle deviceContainerHandle = NIMXLCMethods.GetDeviceContainer(internalSession, ref status.internalStatus))
			{
				if (status.IsFatal())
				{
					return ;
				}
				IntPtr deviceIterator = NIMXLCMethods.DeviceContainer_begin(deviceContainerHandle);
				// A negative code from any device call ends the loop; the check after the using
				// block then drops the partial set.
				while (!NIMXLCMethods.DeviceIterator_isEnd(deviceContainerHandle, deviceIterator)&& status.IsNotFatal())
				{
					String deviceName = NIMXLCMethods.DeviceIterator_getDeviceName(deviceContainerHandle, deviceIterator, ref status.internalStatus);
					Boolean hasOnBoardClock = NIMXLCMethods.DeviceIterator_supportsOnBoardClock(deviceContainerHandle, deviceIterator, ref status.internalStatus);
					using (TerminalContainerHandle terminalContainerHandle = NIMXLCMethods.DeviceIterator_getTerminalContainer(deviceContainerHandle, deviceIterator, ref status.internalStatus))
					{
						var publicTerminals = new List<String>();
						var advancedTerminals = new List<String>();
						IntPtr terminalIterator = NIMXLCMethods.TerminalContainer_begin(terminalContainerHandle);
						while (!NIMXLCMethods.TerminalIterator_isEnd(terminalContainerHandle, terminalIterator) && status.IsNotFatal())
						{
							String terminalName = NIMXLCMethods.TerminalIterator_getTerminalName(terminalContainerHandle, terminalIterator, ref status.internalStatus);
							String visibility = NIMXLCMethods.TerminalIterator_getVisibility(terminalContainerHandle, terminalIterator, ref status.internalStatus);
							// Visibility values other than "public" and "advanced" are left out.
							if (visibility=="public")
							{
								publicTerminals.Add(terminalName);
							}
							else if (visibility == "advanced")
							{
								advancedTerminals.Add(terminalName);
							}
							NIMXLCMethods.TerminalIterator_next(ref terminalIterator);
						}
						// Devices with no listed terminals are not added.
						if (publicTerminals.Count != 0 || advancedTerminals.Count != 0)
						{
							newDevices.Add(new DeviceInfo(deviceName, hasOnBoardClock, publicTerminals, advancedTerminals));
						}
					}
					NIMXLCMethods.DeviceIterator_next(ref deviceIterator);
				}
			}
			if (status.IsFatal())
			{
				return ;
			}
			devices = newDevices;
			// Set after devices so the saved number never runs ahead of the data it describes.
			systemChangeNumber = sysChangeNumber;
		}
	
	
		private void LogNIErrStatus(NIErrStatus status)
		{
		}
	}

}
