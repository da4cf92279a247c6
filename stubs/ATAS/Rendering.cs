// Stands in for the ATAS platform's rendering and attribute types. The render context draws nothing:
// it writes each call that it gets as a line of text, so that what the indicator draws can be read.

using System;
using System.Drawing;
using System.IO;

namespace OFT.Attributes
{
    /// <summary>The indicator's help page; the host here shows no help button, so it keeps nothing.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HelpLinkAttribute : Attribute
    {
        public HelpLinkAttribute(string url)
        {
        }
    }
}

namespace OFT.Rendering.Settings
{
    public enum LineDashStyle
    {
        Solid = 0,
        Dash = 1,
        Dot = 2,
        DashDot = 3,
    }
}

namespace OFT.Rendering.Tools
{
    public class RenderFont
    {
        public RenderFont(string family, float size)
        {
            Family = family;
            Size = size;
        }

        public string Family { get; }
        public float Size { get; }
    }

    public class RenderPen
    {
        public RenderPen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        public float Width { get; }
    }
}

namespace OFT.Rendering.Context
{
    using OFT.Rendering.Tools;

    public class RenderContext
    {
        private readonly TextWriter _output;

        public RenderContext(TextWriter output)
        {
            _output = output;
        }

        public void DrawString(string text, RenderFont font, Color color, int x, int y)
        {
            _output.WriteLine($"text \"{text}\" {font.Family} {font.Size} #{color.ToArgb():X8} at {x},{y}");
        }

        public void FillRectangle(Color color, Rectangle rectangle)
        {
            _output.WriteLine($"fill {rectangle} #{color.ToArgb():X8}");
        }

        public void DrawRectangle(RenderPen pen, Rectangle rectangle)
        {
            _output.WriteLine($"frame {rectangle} #{pen.Color.ToArgb():X8} width {pen.Width}");
        }

        /// <summary>An estimate: an average glyph is 0.6 of the font size wide, a line 1.4 of it high.</summary>
        public Size MeasureString(string text, RenderFont font)
        {
            return new Size((int)Math.Ceiling(text.Length * font.Size * 0.6f), (int)Math.Ceiling(font.Size * 1.4f));
        }
    }
}
