/*
 * Describes one logged event with its source, severity and error details; its times are kept as
 * strings.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Models.Dto
{
	public class WsmLogDto
	{
		public int Id { get; set; }
		public string EventName { get; set; }
		public string EventBy { get; set; }
		public bool ActionRequired { get; set; }
		public string? Message { get; set; }
		public int? LineNumber { get; set; }
		public string? Location { get; set; }
		public string? Method { get; set; }
		public string? User { get; set; }
		public string? WorkSpace { get; set; }
		public string? Exception { get; set; }
		public LogSource LogSource { get; set; }
		public string Severity { get; set; }
		public string LogDateTime { get; set; }
		/// <summary>
		/// RepeatCount goes with FirstSeenUtc and LastSeenUtc, which are text rather than DateTime
		/// values.
		/// </summary>
		public int RepeatCount { get; set; }
		public string FirstSeenUtc { get; set; }
		public string LastSeenUtc { get; set; }
	}
}
