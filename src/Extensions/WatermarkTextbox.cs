using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ReSI.Extensions
{
    /// <summary>
    /// A text box that shows a grey hint text while it is empty and not focused.
    /// </summary>
    public class WatermarkTextbox : TextBox
    {
        #region Fields

        /// <summary>
        /// The hint text shown while the box is empty: every such box is a search box.
        /// </summary>
        private const string Watermark = "Search";

        private WatermarkAdorner _adorner;

        #endregion Fields

        #region Constructors

        public WatermarkTextbox()
        {
            Loaded += (sender, args) => UpdateWatermark();
            // The adorner layer of a later parent may be another one.
            Unloaded += (sender, args) => RemoveWatermark();
        }

        #endregion Constructors

        #region Methods

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateWatermark();
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            UpdateWatermark();
        }

        private void UpdateWatermark()
        {
            bool show = IsLoaded && string.IsNullOrEmpty(Text) && !IsKeyboardFocusWithin;
            if (!show)
            {
                RemoveWatermark();
                return;
            }

            if (_adorner != null)
                return;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
            if (layer == null)
                return;
            _adorner = new WatermarkAdorner(this);
            layer.Add(_adorner);
        }

        private void RemoveWatermark()
        {
            if (_adorner == null)
                return;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
            if (layer != null)
                layer.Remove(_adorner);
            _adorner = null;
        }

        #endregion Methods

        /// <summary>
        /// Draws the hint text over the empty text box; clicks pass through to the box.
        /// </summary>
        private sealed class WatermarkAdorner : Adorner
        {
            private readonly WatermarkTextbox _textbox;

            public WatermarkAdorner(WatermarkTextbox textbox) : base(textbox)
            {
                _textbox = textbox;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                // The text box puts its text 2 units inside its padding and border.
                double left = _textbox.BorderThickness.Left + _textbox.Padding.Left + 2;
                var text = new FormattedText(Watermark,
                                             CultureInfo.CurrentUICulture,
                                             _textbox.FlowDirection,
                                             new Typeface(_textbox.FontFamily, FontStyles.Italic, _textbox.FontWeight, _textbox.FontStretch),
                                             _textbox.FontSize,
                                             SystemColors.GrayTextBrush,
                                             VisualTreeHelper.GetDpi(_textbox).PixelsPerDip)
                {
                    MaxTextWidth = System.Math.Max(1, _textbox.ActualWidth - 2 * left),
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis
                };
                var origin = new Point(left, (_textbox.ActualHeight - text.Height) / 2);
                drawingContext.DrawText(text, origin);
            }
        }
    }
}
