/*
 * Describes one AppStream session: where it ran, its fleet, stack, instance, image and user, with
 * its timing and connection state.
 */
using System;

namespace Models.Dto.AppStream
{
	public class AppStreamSessionDto
	{
		public string Account { get; set; }
		public string Region { get; set; }
		public string SessionId { get; set; }
		public string FleetName { get; set; }
		public string StackName { get; set; }
		public int? PriceId { get; set; }
		public string InstanceType { get; set; }
		public string InstanceId { get; set; }
		public string ImageName { get; set; }
		public string UserId { get; set; }
		public DateTime CreationDate { get; set; }
		/// <summary>
		/// StartTime and SessionEndedTime are strings, unlike the DateTime creation and expiration
		/// fields, so nothing parses them here.
		/// </summary>
		public string StartTime { get; set; }
		public DateTime ExpirationTime { get; set; }
		public string SessionEndedTime { get; set; }
		public double DurationHours { get; set; }
		public string ConnectionState { get; set; }
	}
}
