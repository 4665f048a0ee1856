/*
 * Event data reporting progress as a position against a maximum, plus caller data.
 */
using System;

namespace TORLANOR.ThermaDataLogger.Support
{
	public class GProgressEventArgs : EventArgs
	{
		public int maximum;
		public int position;
		public object appData;
	}
}
