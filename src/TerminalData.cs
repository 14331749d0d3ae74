/*
 * Models the terminal cache: a Terminal keeps its short name and a slash-prefixed device/terminal
 * path, and DeviceInfo groups one device's public and advanced terminals and orders devices by
 * name.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace NationalInstruments.MXLC
{
	internal class Terminal
	{
		public string fqName;
		public string uqName;
		public Terminal(string device, string term)
		{
			// Device "Dev1" and terminal "a0" give fqName "/Dev1/a0" and uqName "a0".
			fqName = "/"+device+"/"+term;
			uqName = term;
		}
	}

	internal class DeviceInfo : IComparable<DeviceInfo>
	{
		public string deviceName;
		public bool supportsOnBoardClock;
		public List<Terminal> publicTerminals;
		public List<Terminal> advancedTerminals;

		public DeviceInfo(string name, bool supportsClock,
		                  IEnumerable<string> publicTerminalNames,
		                  IEnumerable<string> advancedTerminalNames)
		{
			deviceName = name;
			supportsOnBoardClock = supportsClock;

			publicTerminals = new List<Terminal>(publicTerminalNames
			                                     .Select(term => new Terminal(deviceName, term)));
			advancedTerminals = new List<Terminal>(advancedTerminalNames
			                                       .Select(term => new Terminal(deviceName, term)));
		}

		/// <summary>
		/// MXLCSession keeps devices in a SortedSet that relies on this comparison, so two devices
		/// with equal names count as duplicates and only the first one added is kept.
		/// </summary>
		public int CompareTo(DeviceInfo other)
		{
			return deviceName.CompareTo(other.deviceName);
		}
	
	}
}
