/*
 * Carries a choice event's selection, either one index or an index array, depending on the
 * multi-choice flag.
 */
using System;
namespace Syvatec.Forms.Views
{
	public class MultiChoiceEventArgs : EventArgs
	{
		public int SelectedIndex { get; set; } = -1;

		public MultiChoiceEventArgs(bool multi_choice, int selected, int[] multi_selected)
		{
			IsMultiChoice = multi_choice;
			// The unused selection keeps its default, which is -1 or null.
			if (multi_choice)
				SelectedIndexes = multi_selected;
			else
				SelectedIndex = selected;
		}


		public bool IsMultiChoice { get; private set; }

		public int[] SelectedIndexes { get; set; }
	}
}
