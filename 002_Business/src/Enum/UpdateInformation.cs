/*
 * Holds update details as strings; the empty constructor leaves every property null until
 * assigned.
 */
using System;

namespace Business.Enum
{
	public class UpdateInformation
	{
		public string state	{ get; set; }
		public string edition	{ get; set; }
		public string content	{ get; set; }
		public string force{ get; set; }
		public string url	{ get; set; }
		public UpdateInformation ()
		{
		}
	}
}
