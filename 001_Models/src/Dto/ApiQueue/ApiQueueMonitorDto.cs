/*
 * Reports the state of in-memory API queues: overall totals plus one QueueMonitorDto per queue
 * with counts, batch sizes, flush times and the last error.
 */
using System;
using System.Collections.Generic;

namespace Models.Dto.ApiQueue
{
	public class ApiQueueMonitorDto

	{
		/// <summary>
		/// Stamped with local time when the object is created, not UTC.
		/// </summary>
		public DateTime GeneratedAt { get; set; } = DateTime.Now;
		public int TotalQueuedCount { get; set; }
		public int TotalProcessingCount { get; set; }
		/// <summary>
		/// Computed on each read; for example 5 queued and 2 processing give 7. The top-level
		/// totals are set directly and are not summed from Queues.
		/// </summary>
		public int TotalInMemoryCount => TotalQueuedCount + TotalProcessingCount;
		public long TotalEnqueued { get; set; }
		public long TotalProcessed { get; set; }
		public long TotalFailed { get; set; }
		public List<QueueMonitorDto> Queues { get; set; } = [];
	}

	public class QueueMonitorDto
	{
		public string Name { get; set; }

		public int QueuedCount { get; set; }
		public int ProcessingCount { get; set; }
		public int TotalInMemoryCount => QueuedCount + ProcessingCount;

		public long TotalEnqueued { get; set; }
		public long TotalProcessed { get; set; }
		public long TotalFailed { get; set; }

		public int LastBatchSize { get; set; }
		public int LargestBatchSize { get; set; }
		public double AverageBatchSize { get; set; }

		public bool IsProcessing { get; set; }

		public DateTime? LastFlushStartedAt { get; set; }
		public DateTime? LastFlushCompletedAt { get; set; }
		public DateTime? LastSuccessfulFlushAt { get; set; }
		public DateTime? LastFailedFlushAt { get; set; }

		public string LastError { get; set; }

		public int BatchSize { get; set; }

		public int FlushIntervalSeconds { get; set; }
	}
}
