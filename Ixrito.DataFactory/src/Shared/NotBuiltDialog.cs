/*
 * Shows a 440-wide modal whose title names what is not built and whose body is one text block with
 * the explanation. Its only button is Close.
 */
using Ixrito.Application;
using Ixrito.Markup;

namespace Ixrito.DataFactory.Shared;

/// <summary>
/// A modal that exists to say something is not built yet.
/// </summary>
public sealed class NotBuiltDialog : Dialog
{
    public NotBuiltDialog(string what, string explanation)
    {
        Width = 440;
        Title = what;
        var body = new Body(explanation);
        Content = body;

        var close = new Button { Text = "Close", Variant = ButtonVariant.Secondary };
        close.Clicked += Close;
        Buttons.Add(close);
    }

    private sealed class Body : Panel, IDialogContent
    {
        private readonly TextBlock _text;
        public Body(string explanation)
        {
            _text = new TextBlock { FontSize = 12.5f, Text = explanation };
            Children.Add(_text);
        }
        /// <summary>
        /// This stays at 64 whatever the explanation's length. Layout gives the text block exactly
        /// this height, so the two must change together.
        /// </summary>
        public float PreferredHeight => 64;
        public override void Layout()
        {
            _text.Arrange(SkiaSharp.SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, PreferredHeight));
            base.Layout();
        }
    }
}
