using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Sytato.Utility.Windows.Controls
{
	/// <summary>
	/// A TextBox that shows Hint in gray while its text is empty. The hint is drawn by swapping the
	/// background for a brush showing the hint over the normal background.
	/// </summary>
	public class HintedTextBox : TextBox
	{
		public static readonly DependencyProperty HintProperty = DependencyProperty.Register("Hint", typeof(string), typeof(HintedTextBox),
			new PropertyMetadata(null, (d, e) => ((HintedTextBox)d).UpdateHint()));

		private readonly TextBlock m_tbHint = new TextBlock { Foreground = SystemColors.GrayTextBrush };
		private bool m_bHintShown;

		public HintedTextBox()
		{
			// The hint covers the whole box, so the normal background still shows around the text.
			m_tbHint.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = this });
			m_tbHint.SetBinding(HeightProperty, new Binding("ActualHeight") { Source = this });
			// Before loading, the theme's background may not be applied yet.
			Loaded += (sender, e) => UpdateHint();
		}

		public string Hint
		{
			get { return (string)GetValue(HintProperty); }
			set { SetValue(HintProperty, value); }
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			UpdateHint();
		}

		private void UpdateHint()
		{
			bool bShow = IsLoaded && string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(Hint);
			if (bShow && !m_bHintShown)
			{
				m_tbHint.Background = Background;
				m_tbHint.FontFamily = FontFamily;
				m_tbHint.FontSize = FontSize;
				// The text box's own text starts about 2 pixels inside its padding.
				m_tbHint.Padding = new Thickness(Padding.Left + 2, Padding.Top, 0, 0);
				SetCurrentValue(BackgroundProperty, new VisualBrush(m_tbHint) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top });
			}
			else if (!bShow && m_bHintShown)
			{
				// Drops the current value, so the local, style or theme background comes back.
				InvalidateProperty(BackgroundProperty);
			}
			m_tbHint.Text = Hint;
			m_bHintShown = bShow;
		}
	}
}
