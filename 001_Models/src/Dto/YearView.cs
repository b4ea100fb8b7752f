/*
 * Holds one month's cost with its year, date and ordering value.
 */
using System;

namespace Models.Dto
{
	public class YearView
	{
		public int Order { get; set; }
		public int Month { get; set; }
		public int Year { get; set; }
		public DateTime Date { get; set; }
		public decimal Cost { get; set; }
	}
}
