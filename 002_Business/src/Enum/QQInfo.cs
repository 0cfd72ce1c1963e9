/*
 * Plain data holder for a number, a URL, a qq value and an edition text; nothing is set on
 * construction.
 */
using System;

namespace Business.Enum
{
	public class QQInfo
	{
		public int	num	{ get; set; }
		public string	url	{ get; set; }
		public string	qq	{ get; set; }
		public string	edition	{ get; set; }
		public QQInfo ()
		{
		}
	}
}
