/*
 * Outcome of a pitch-line request: a success flag, an error message that defaults to empty, and a
 * key-sorted map of double pairs that starts empty.
 */
using System.Collections.Generic;

namespace dalroren.ActHelper
{
	internal class PitchLineResult
	{
		public bool Result
		{
			get;
			set;
		}

		public SortedList<double, double> PitchLine
		{
			get;
			set;
		} = new SortedList<double, double>();


		public string Error_msg
		{
			get;
			set;
		} = string.Empty;

	}
}
