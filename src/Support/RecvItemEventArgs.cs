/*
 * Event data holding a received command byte, its value bytes and a second payload.
 */
using System;

namespace TORLANOR.ThermaDataLogger.Support
{
	public class RecvItemEventArgs : EventArgs
	{
		public byte command;
		public byte[] value;
		public byte[] SecondPayload;
	}
}
