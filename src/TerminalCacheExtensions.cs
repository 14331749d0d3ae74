/*
 * Queries a set of DeviceInfo: whether any device has an onboard clock, and a lazily evaluated
 * projection of each device's terminals, optionally limited to one device name and optionally
 * including advanced terminals after the public ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.MXLC
{
	internal static class TerminalCacheExtensions
	{
	
		public static bool SupportsOnBoardClock(this IEnumerable<DeviceInfo> terminalCache)
		{
			return terminalCache.Any(device => device.supportsOnBoardClock);
		}
	
		public static IEnumerable<T> FilterSelect<T>(
			this IEnumerable<DeviceInfo> terminalCache,
			Func<String,Terminal,T> selector,
			bool showAdvancedTerminals, bool filterByDevice,
			String filterDeviceName)
		{
			foreach (var device in terminalCache)
			{
				// The filter applies only when enabled and the name is non-empty, so a null or
				// empty name yields every device; the match is exact and case-sensitive.
				if (!filterByDevice ||
				    String.IsNullOrEmpty(filterDeviceName) ||
				    device.deviceName.Equals(filterDeviceName))
				{
					foreach(var terminal in device.publicTerminals)
					{
						yield return selector(device.deviceName, terminal);
					}
					if (showAdvancedTerminals)
					{
						foreach(var terminal in device.advancedTerminals)
						{
							yield return selector(device.deviceName, terminal);
						}	
					}
				}
			}
		}
	}
}
