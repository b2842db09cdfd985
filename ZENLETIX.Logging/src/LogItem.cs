/*
 * Holds one log entry, built from a sender, message and severity or parsed from a
 * semicolon-separated text line. Entries built from parts take their ID from a static counter
 * shared by all instances. Parsed entries leave ID at zero.
 */
using System;
using System.IO;

namespace ZENLETIX.Logging
{
	public class LogItem
	{
		public enum TraceEventType : int
		{
			Critical = 1,
			Error = 2,
			Warning = 4,
			Information = 8,
			Verbose = 16,
			Start = 256,
			Stop = 512,
			Suspend = 1024,
			Resume = 2048,
			Transfer = 4096,
			Debug = 9999
		}

		static long count;

		public LogItem( object sender, string message, TraceEventType severity )
			: this( sender?.ToString(), message, severity )
		{
		}

		public LogItem( string sender, string message, TraceEventType severity )
		{
			// The counter is raised before it is assigned, so the first entry built this way gets
			// ID 1.
			count++;

			Message   = message;
			TimeStamp = DateTime.Now;
			Severity  = severity;
			ID        = count;

			// A null or empty sender becomes the subject "Nothing".
			if (sender == null || string.Equals( sender, string.Empty ))
				Subject = "Nothing";
			else
				Subject = sender;
		}


		public LogItem( string logString )
		{
			string [] fields = logString.Split( new char[] { ';' } );

			// The text must split into at least four fields: subject; message; severity; time. Any
			// extra semicolons are taken as part of the message.
			if (fields.Length < 4) throw new InvalidDataException( "Invalid log string" );

			Subject = string.Equals( fields [ 0 ], string.Empty ) ? "Nothing" : fields [ 0 ];

			// Example: "A;x;y;WARN;T" splits into five fields, so two fields from index 1 are
			// joined back into the message "x;y".
			Message = string.Join( ";", fields, 1, fields.Length - 3 );

			// The last field must parse as a date and time, or DateTime.Parse throws.
			TimeStamp = DateTime.Parse( fields [ fields.Length - 1 ] );

			// Both spellings of each level are accepted, and any other word maps to Debug.
			switch (fields [ fields.Length - 2 ].Trim())
			{
				case "Information":
				case "INFO":
					Severity = TraceEventType.Information;
					break;

				case "Error":
				case "ERROR":
					Severity = TraceEventType.Error;
					break;

				case "Warning":
				case "WARN":
					Severity = TraceEventType.Warning;
					break;

				case "Critical":
				case "FATAL":
					Severity = TraceEventType.Critical;
					break;

				default:
					Severity = TraceEventType.Debug;
					break;
			}
		}


		public string    Subject    { get; }
		public string    Message    { get; }
		public DateTime  TimeStamp  { get; }
		public TraceEventType Severity   { get; }
		public long      ID         { get; }

		public override string ToString()
		{
			return string.Format( "{0} - {1} - {2} - {3}", TimeStamp, Subject, Severity, Message );
		}
	}
}
