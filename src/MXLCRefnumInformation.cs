/*
 * Groups fixed strings: identifiers for the namespace and terminal class, the onboard clock
 * terminal name, keys for device filtering and advanced-view settings, and a list of namespace
 * identifiers.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.MXLC
{
	internal static class MXLCRefnumInformation
	{
		internal const String Namespace = "MXLC";
		internal const String QualifiedNameIdentifier = "MXLC.udr";
		internal const String TerminalClassName = "Terminal";
		internal const String OnBoardClock = "OnboardClock";
		internal const String AllowFilterByDeviceKey = "mxlcAllowFilterByDevice";
		internal const String FilterByDeviceKey = "mxlcFilterByDevice";
		internal const String ShowAdvancedKey = "mxlcShowAdvanced";

		internal static readonly IEnumerable<String> GNamespaceIdentifiers = new List<String> {"NI", "MXLC"};
	}
}
