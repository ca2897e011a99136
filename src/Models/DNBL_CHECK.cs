/*
 * Plain data holders whose constructors only copy their arguments. DNBL_CHECK pairs a result text
 * with a colour string and an index.
 */
using System;

namespace BrireNex.Models
{
	public class DNBL_CHECK
	{
		int _resultIndex;
		string _resultStr, _resultColor;

		public DNBL_CHECK(String str,  String color, Int32 index)
		{
			resultStr = str;
			resultColor = color;
			resultIndex = index;
			

		}

		public Int32 resultIndex
		{
			get
			{
				return _resultIndex;
			}
			set
			{
				_resultIndex = value;
			}
		}

		public String resultStr
		{
			get
			{
				return _resultStr;
			}
			set
			{
				_resultStr = value;
			}
		}

		public String resultColor
		{
			get
			{
				return _resultColor;
			}
			set
			{
				_resultColor = value;
			}
		}
	}

	/// <summary>
	/// Pairs an overview text with a colour string, exposed as properties so views can bind them.
	/// </summary>
	public class PROXY_LAST_USED
	{
		public String Overview { get; set; }
		public String Color { get; set; }

		public PROXY_LAST_USED(String overview, String color)
		{
			Overview = overview;
			Color = color;
		}
	}
}
