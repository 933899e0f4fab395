/*
 * Wraps one TalkType with its display text, fixed at construction, so ComboBoxTalker can bind
 * DisplayName and Talker.
 */
using System.ComponentModel;

namespace LanriVio.Binding
{
	public class BindingTalker
	{
		public TalkType Talker
		{
			get;
			private set;
		}

		public string DisplayName
		{
			get;
			private set;
		}

		public BindingTalker(TalkType talker)
		{
			this.Talker = talker;
			this.DisplayName = TalkTypeExtension.ToDisplayName(talker);
		}
	}
}
