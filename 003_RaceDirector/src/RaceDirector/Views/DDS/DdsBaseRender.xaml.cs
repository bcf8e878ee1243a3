using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// The DDS product render, shared by the DDS pages. The image is laid
    /// out by hand on a canvas and faded out towards the bottom of the area
    /// it is placed in.
    /// </summary>
    internal partial class DdsBaseRender : UserControl
    {
        /// <summary>The product's centre line, as a fraction of the image.</summary>
        private const double ProductCentreX = 0.502;
        /// <summary>The product's top edge, as a fraction of the image.</summary>
        private const double ProductTopY = 0.252;
        /// <summary>The product's bottom edge, as a fraction of the image.</summary>
        private const double ProductBottomY = 0.744;
        /// <summary>The product's full width, as a fraction of the image.</summary>
        private const double ProductWidth = 0.248;
        /// <summary>The product and its shadow, top to bottom, as a fraction of the image.</summary>
        private const double ProductAndShadowHeight = 0.57;

        /// <summary>Where the product's top edge lies, in area coordinates.</summary>
        internal const double ProductTop = 118.0;
        /// <summary>The largest the image may be, in pixels.</summary>
        internal const double MaxSize = 1216.0;
        /// <summary>The smallest the image shrinks to.</summary>
        internal const double MinSize = 300.0;
        /// <summary>How far the product's bottom edge keeps clear of the area's.</summary>
        private const double FooterClearance = 20.0;
        /// <summary>How far the product keeps clear of each side of the area.</summary>
        private const double ColumnGap = 20.0;

        /// <summary>The shortest the bottom fade may be.</summary>
        internal const double MinFadeLength = 48.0;

        public DdsBaseRender()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Where the image is laid out in an area that is areaHeight tall,
        /// centred at centerX and centerWidth wide: the largest size at which
        /// the product and its shadow fit between ProductTop and the area's
        /// bottom edge less FooterClearance, and the product fits the width
        /// less ColumnGap on each side, clamped to MinSize..MaxSize. The
        /// product's top edge sits at ProductTop.
        /// </summary>
        internal static Rect Layout(double areaHeight, double centerX, double centerWidth)
        {
            double size = Math.Max(MinSize, Math.Min(MaxSize, Math.Min(
                (areaHeight - ProductTop - FooterClearance)
                    / ProductAndShadowHeight,
                (centerWidth - 2 * ColumnGap) / ProductWidth)));
            return new Rect(centerX - ProductCentreX * size, ProductTop - ProductTopY * size, size, size);
        }

        /// <summary>
        /// Where the fade begins, as a distance from the area's top edge,
        /// clamped into [0, areaHeight - MinFadeLength].
        /// </summary>
        internal static double FadeStart(Rect render, double areaHeight)
        {
            double start = render.Top + 0.754 * render.Height;
            return Math.Max(0, Math.Min(start, areaHeight - MinFadeLength));
        }

        /// <summary>
        /// Lays the image out within the area it is passed, and fades it out
        /// via an opacity mask spanning the area's height: full opacity above
        /// the fade's start, then a gradient down to fully transparent at the
        /// bottom.
        /// </summary>
        internal void Place(double areaHeight, double centerX, double centerWidth)
        {
            if (areaHeight <= 0 || centerWidth <= 0)
            {
                return;
            }
            Rect r = Layout(areaHeight, centerX, centerWidth);
            RenderImage.Width = r.Width;
            RenderImage.Height = r.Height;
            Canvas.SetLeft(RenderImage, r.Left);
            Canvas.SetTop(RenderImage, r.Top);

            double fade = FadeStart(r, areaHeight) / areaHeight;
            LinearGradientBrush fadeBrush = new LinearGradientBrush();
            fadeBrush.MappingMode = BrushMappingMode.Absolute;
            fadeBrush.StartPoint = new Point(0, 0);
            fadeBrush.EndPoint = new Point(0, areaHeight);
            fadeBrush.GradientStops.Add(new GradientStop(Colors.Black, 0.0));
            fadeBrush.GradientStops.Add(new GradientStop(Colors.Black, fade));
            // 80% opaque halfway between the fade's start and the bottom.
            fadeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0x00, 0x00, 0x00), (fade + 1.0) / 2.0));
            fadeBrush.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
            fadeBrush.Freeze();
            OpacityMask = fadeBrush;
        }
    }
}
