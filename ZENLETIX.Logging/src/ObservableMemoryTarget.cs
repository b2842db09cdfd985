/*
 * Keeps rendered NLog events in memory as LogItem objects in an observable collection.
 */
using System.Collections.ObjectModel;
using NLog;
using NLog.Targets;

namespace ZENLETIX.Logging
{
	[Target( nameof( ObservableMemoryTarget ) )]
	public class ObservableMemoryTarget : TargetWithLayout
	{
		public ObservableMemoryTarget( string name )
			: this()
		{
			Name = name;
		}

		public ObservableMemoryTarget()
		{
			Logs                  = new ObservableCollection<LogItem>();
			OptimizeBufferReuse = true;
		}


		public ObservableCollection<LogItem> Logs { get; }

		public int MaxLogsCount { get; set; }


		protected override void Write( LogEventInfo logEvent )
		{
			// A positive MaxLogsCount drops the oldest entry first. Zero means no limit.
			if (MaxLogsCount > 0 && Logs.Count >= MaxLogsCount)
			{
				Logs.RemoveAt( 0 );
			}

			// LogItem parses the rendered Layout, so the Layout must produce at least four
			// semicolon-separated fields.
			Logs.Add( new LogItem( RenderLogEvent( Layout, logEvent ) ) );
		}
	}
}
