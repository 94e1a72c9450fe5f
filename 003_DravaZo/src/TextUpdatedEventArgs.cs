/*
 * Plain data holder with one settable integer, OldLength.
 */
namespace DravaZo
{
	public class TextUpdatedEventArgs
	{
		public int OldLength { get; set; }
	}
}
