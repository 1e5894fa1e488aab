/*
 * Event argument types for loading: one carries a percent complete with a status text, the other
 * an event type with a text, all set in the constructor; only Status can be changed afterwards.
 */
using System;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Utility;

namespace TelnoTia.Db.ETL
{
	public class LoadProgressEventArgs : EventArgs
	{
		public readonly int PercentComplete;
		public string Status;
		public LoadProgressEventArgs(int percentComplete, string status)
		{
			PercentComplete = percentComplete;
			Status = status;
		}
	}
	public class LoadLogEventArgs : EventArgs
	{
		public readonly string EventType;
		public readonly string Text;
		public LoadLogEventArgs(string eventType, string text)
		{
			EventType = eventType;
			Text = text;
		}
	}
}
