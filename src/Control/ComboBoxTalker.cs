/*
 * Combo box that lists every TalkType value and reads or sets the choice as a TalkType. Each enum
 * value is wrapped in a BindingTalker, and the list is bound through a BindingSource that shows
 * DisplayName and uses Talker as the value. The list and the BindingSource hold the same items in
 * the same order, so a position is also a list index.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LanriVio.Binding;
using System.ComponentModel.Design;

namespace LanriVio.Control
{
	/// <summary>
	/// 読上者用コンボボックスコントロールクラス
	/// </summary>
	public class ComboBoxTalker : ComboBox
	{
		private List<BindingTalker> bindingTalker = new List<BindingTalker>();

		private BindingSource bindingSourceTalker = new BindingSource();

		/// <summary>
		/// 読上者用コンボボックスコントロールクラス
		/// </summary>
		public ComboBoxTalker()
		{
			// One entry per value, in the order Enum.GetValues returns them.
			foreach (TalkType item in System.Enum.GetValues(typeof(TalkType)))
			{
				bindingTalker.Add(new BindingTalker(item));
			}

			this.bindingSourceTalker.DataSource = this.bindingTalker;
			DataSource = this.bindingSourceTalker;

			this.DisplayMember = "DisplayName";
			this.ValueMember = "Talker";

			DropDownStyle = ComboBoxStyle.DropDownList;
		}

		/// <summary>
		/// <para>コンボボックスの選択状態を設定する</para>
		/// <para>DropDownStyleプロパティはDropDownListである必要があります</para>
		/// </summary>
		public TalkType SelectedTalker
		{
			get
			{
				return GetTalker();
			}
			set
			{
				SetTalker(value);
			}
		}

		/// <summary>
		/// <para>コンボボックスの選択状態を設定する</para>
		/// <para>DropDownStyleプロパティはDropDownListである必要があります</para>
		/// </summary>
		/// <param name="talker">読上者</param>
		public void SetTalker(TalkType talker)
		{
			// Linear search; if no entry matches, the position and the selection stay as they
			// were.
			for (int i = 0; i < this.bindingTalker.Count; i++)
			{
				if (this.bindingTalker[i].Talker == talker)
				{
					this.bindingSourceTalker.Position = i;
					break;
				}
			}
		}

		/// <summary>
		/// 現在の読上者を取得する
		/// </summary>
		/// <returns>読上者</returns>
		public TalkType GetTalker()
		{
			// Position -1 means there is no current item; moving it to the first entry also
			// changes the visible selection.
			if (this.bindingSourceTalker.Position == -1)
			{
				this.bindingSourceTalker.Position = 0;
			}

			return this.bindingTalker[this.bindingSourceTalker.Position].Talker;
		}
	}
}
