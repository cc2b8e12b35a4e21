/*
 * Outcome of a merge-task request: a success flag, plus error message and hash strings that both
 * default to empty.
 */
namespace dalroren.ActHelper
{
	internal class CreateMergeTaskResult
	{
		public bool Result
		{
			get;
			set;
		}

		public string Error_msg
		{
			get;
			set;
		} = string.Empty;


		public string SynthetizeHash
		{
			get;
			set;
		} = string.Empty;

	}
}
