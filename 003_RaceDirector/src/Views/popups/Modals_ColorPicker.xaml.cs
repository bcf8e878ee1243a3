using RaceDirector.Classes;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using Wpf.Ui.Extensions;
using RaceDirector.Properties;

namespace RaceDirector.Views.popups
{
  public class Modals_ColorPicker : Window, INotifyPropertyChanged, IComponentConnector
  {
    internal Rectangle colorSelect;
    internal Ellipse colorSelector;
    internal Rectangle hueSelect;
    internal Rectangle hueSelectHandle;
    private bool _contentLoaded;

    public List<Color> SelectedLibrary {
      get => _selectedLibrary;
      set
      {
        _selectedLibrary = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedLibrary)));
      }
    }

    public Wpf.Ui.Input.RelayCommand<Color> ColorSelectedCommand { get; set; }
    private List<Color> _selectedLibrary = ColorLibraries["Standard"];

    public Color SelectedColor
    {
      get => _selectedColor;
      set 
      { 
        if (_selectedColor == value) return;
        _selectedColor = value;
        
        // Fire property changed
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedColor)));
        
        // Update visual elements only when dimensions are initialized
        if (_dimensionsInitialized)
        {
          UpdateVisualElements(value);
        }
      }
    }
    private Color _selectedColor = Colors.Red;

    public Color SelectionColor
    {
      get => _selectionColor;
      set
      {
        _selectionColor = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectionColor)));
      }
    }
    
    private Color _selectionColor = Colors.Red;

    public int SelectedLedCount
    {
      get => _selectedLedCount;
      set
      {
        _selectedLedCount = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedLedCount)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowApplyToAll)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApplyToAllText)));
      }
    }
    private int _selectedLedCount;

    public bool ShowApplyToAll => SelectedLedCount > 1;
    public string ApplyToAllText => $"Apply to all {SelectedLedCount} selected LEDs";
    public bool ApplyToAll { get; private set; }
    
    private bool _dragHue;
    private bool _dragSelector;
    private Point _selectorLocation;
    public static ObservableCollection<Color> RecentlyUsedColors { get; } = new ObservableCollection<Color>();
    
    public static Dictionary<string, List<Color>> ColorLibraries { get; set; } = new Dictionary<string, List<Color>>
    {
        {
            "Standard",
            new List<Color>(8) {
                Colors.Red,
                Colors.Orange,
                Colors.Yellow,
                Colors.Green,
                Colors.Blue,
                Colors.Purple,
                Colors.White,
                Colors.Black
            }
        },
        {
          "Pastel",
          new List<Color>(7) {
            Color.FromRgb(255, 204, 204),
            Color.FromRgb(255, 230, 204),
            Color.FromRgb(255, 255, 204),
            Color.FromRgb(204, 255, 204),
            Color.FromRgb(204, 255, 255),
            Color.FromRgb(204, 204, 255),
            Color.FromRgb(255, 204, 255)
          }
        },
        {
          "Metallic",
          new List<Color>(7)
          {
            Color.FromRgb(212, 175, 55),
            Color.FromRgb(192, 192, 192),
            Color.FromRgb(169, 169, 169),
            Color.FromRgb(128, 128, 128),
            Color.FromRgb(105, 105, 105),
            Color.FromRgb(47, 79, 79),
            Color.FromRgb(0, 0, 0)
          }
        },
        {
          "Neon",
          new List<Color>(7)
          {
            Color.FromRgb(255, 0, 102),
            Color.FromRgb(255, 153, 0),
            Color.FromRgb(255, 255, 51),
            Color.FromRgb(51, 255, 51),
            Color.FromRgb(0, 204, 255),
            Color.FromRgb(204, 0, 255),
            Color.FromRgb(255, 255, 255)
          }
        },
        {
          "Warm Colors",
          new List<Color>(18)
          {
            Color.FromRgb(255, 69, 0),
            Color.FromRgb(255, 140, 0),
            Color.FromRgb(255, 215, 0),
            Color.FromRgb(255, 99, 71),
            Color.FromRgb(255, 165, 0),
            Color.FromRgb(233, 150, 122),
            Color.FromRgb(255, 0, 0),
            Color.FromRgb(255, 87, 51),
            Color.FromRgb(255, 111, 97),
            Color.FromRgb(255, 153, 102),
            Color.FromRgb(255, 204, 153),
            Color.FromRgb(255, 178, 102),
            Color.FromRgb(250, 128, 114),
            Color.FromRgb(255, 160, 122),
            Color.FromRgb(220, 20, 60),
            Color.FromRgb(255, 127, 80),
            Color.FromRgb(205, 92, 92),
            Color.FromRgb(255, 228, 181)
          }
          
        },
        {
          "Cool Colors",
          // 18 cool colors in hexidecimal: 0x00BFFF, 0x1E90FF, 0x4682B4, 0x20B2AA, 0x3CB371, 0x2E8B57, 0x006400, 0x00CED1, 0x48D1CC, 0x87CEFA, 0xB0E0E6, 0x40E0D0, 0x5F9EA0, 0x191970, 0x00008B, 0x6A5ACD, 0x4B0082, 0x6495ED
          new List<Color>(18)
          {
            Color.FromRgb(0, 191, 255),
            Color.FromRgb(30, 144, 255),
            Color.FromRgb(70, 130, 180),
            Color.FromRgb(32, 178, 170),
            Color.FromRgb(60, 179, 113),
            Color.FromRgb(46, 139, 87),
            Color.FromRgb(0, 100, 0),
            Color.FromRgb(0, 206, 209),
            Color.FromRgb(72, 209, 204),
            Color.FromRgb(135, 206, 250),
            Color.FromRgb(176, 224, 230),
            Color.FromRgb(64, 224, 208),
            Color.FromRgb(95, 158, 160),
            Color.FromRgb(25, 25, 112),
            Color.FromRgb(0, 0, 139),
            Color.FromRgb(106, 90, 205),
            Color.FromRgb(75, 0, 130),
            Color.FromRgb(100, 149, 237)
          }
        },
        {
          "Monochrome", // Greyscale 13 colors: 0xFFFFFF, 0xE6E6E6, 0xC8C8C8, 0xB4B4B4, 0x969696, 0x828282, 0x646464, 0x505050, 0x323232, 0x232323, 0x191919, 0x0F0F0F, 0x000000
          new List<Color>(13)
          {
            Color.FromRgb(255, 255, 255),
            Color.FromRgb(230, 230, 230),
            Color.FromRgb(200, 200, 200),
            Color.FromRgb(180, 180, 180),
            Color.FromRgb(150, 150, 150),
            Color.FromRgb(130, 130, 130),
            Color.FromRgb(100, 100, 100),
            Color.FromRgb(80, 80, 80),
            Color.FromRgb(50, 50, 50),
            Color.FromRgb(35, 35, 35),
            Color.FromRgb(25, 25, 25),
            Color.FromRgb(15, 15, 15),
            Color.FromRgb(0, 0, 0)
          }
        }
    };
    
    private bool _isUpdating = false;
    private bool _dimensionsInitialized = false;

    public event PropertyChangedEventHandler PropertyChanged;

    public Modals_ColorPicker()
    {
      // Initialize the field before InitializeComponent to avoid null reference
      ColorSelectedCommand = new Wpf.Ui.Input.RelayCommand<Color>(SetSelectedColor);
      InitializeComponent();
      
      // Set SizeToContent to manual to prevent automatic resizing
      SizeToContent = SizeToContent.Manual;
      
      // Set up deferred dimension initialization
      ContentRendered += OnContentRendered;
      
      // Handle when window opens to ensure dimensions are set
      Loaded += OnModalLoaded;
      
      // Clean up event subscriptions when modal is closed
      Closed += OnModalClosed;
    }

    private void OnModalLoaded(object sender, RoutedEventArgs e)
    {
      InitializeDimensions();
    }

    private void OnContentRendered(object sender, EventArgs e)
    {
      InitializeDimensions();
      UpdateVisualElements(SelectedColor);
    }
    
    private void OnModalClosed(object sender, EventArgs e)
    {
      CleanupEventSubscriptions();
    }
    
    private void CleanupEventSubscriptions()
    {
      if (Owner != null && _dimensionsInitialized)
      {
        try
        {
          Owner.SizeChanged -= Owner_SizeChanged;
          Owner.LocationChanged -= Owner_LocationChanged;
          Owner.StateChanged -= Owner_StateChanged;
        }
        catch
        {
          // Ignore errors during cleanup - window might already be disposed
        }
      }
      _dimensionsInitialized = false;
    }
    
    private void InitializeDimensions()
    {
      if (_dimensionsInitialized) return;
      if (Owner == null) return;
      
      // Initialize dimensions based on owner
      Width = Owner.ActualWidth;
      Height = Owner.ActualHeight;
      
      if (Owner != null && Owner.WindowState == WindowState.Maximized)
      {
        Rect workArea = SystemParameters.WorkArea;
        Left = workArea.Left;
        Top = workArea.Top;
      }
      else
      {
        Left = Owner.Left;
        Top = Owner.Top;
      }
      
      // Subscribe to owner size and location changes
      Owner.SizeChanged += Owner_SizeChanged;
      Owner.LocationChanged += Owner_LocationChanged;
      Owner.StateChanged += Owner_StateChanged;
      
      _dimensionsInitialized = true;
    }

    private void Owner_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (Owner == null || !_dimensionsInitialized) return;
      UpdateSizeAndPosition();
    }

    private void Owner_LocationChanged(object sender, EventArgs e)
    {
      if (Owner == null || !_dimensionsInitialized) return;
      UpdateSizeAndPosition();
    }

    private void Owner_StateChanged(object sender, EventArgs e)
    {
      if (Owner == null || !_dimensionsInitialized) return;
      UpdateSizeAndPosition();
    }

    private void UpdateSizeAndPosition()
    {
      if (Owner == null) return;
      if (_isUpdating) return; // Avoid recursion
      
      _isUpdating = true;
      try
      {
        double ownerWidth = Owner.ActualWidth;
        double ownerHeight = Owner.ActualHeight;
        double ownerLeft = Owner.Left;
        double ownerTop = Owner.Top;
        
        // Only update if we have valid dimensions
        if (!double.IsNaN(ownerWidth) && !double.IsInfinity(ownerWidth) && ownerWidth > 0 &&
            !double.IsNaN(ownerHeight) && !double.IsInfinity(ownerHeight) && ownerHeight > 0)
        {
          Width = ownerWidth;
          Height = ownerHeight;
          
          if (Owner != null && Owner.WindowState == WindowState.Maximized)
          {
            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Left;
            Top = workArea.Top;
          }
          else
          {
            // Only update position if we have valid values
            if (!double.IsNaN(ownerLeft) && !double.IsInfinity(ownerLeft) &&
                !double.IsNaN(ownerTop) && !double.IsInfinity(ownerTop))
            {
              Left = ownerLeft;
              Top = ownerTop;
            }
          }
        }
      }
      catch
      {
        // Ignore errors during resize/reposition
        // The window might be in an invalid state during maximize/restore operations
      }
      finally
      {
        _isUpdating = false;
      }
    }

    private void SetSelectedColor(Color color)
    {
      // check if color isn't the same value
      if (color == SelectedColor) return;
      
      SelectedColor = color;
      
      // Visual element updates are now handled by the SelectedColor property setter
      // This ensures updates happen whenever the color changes from any source
    }

    private void UpdateVisualElements(Color color)
    {
      try
      {
        // Ensure UI elements are available before updating
        if (hueSelectHandle == null || colorSelect == null || colorSelector == null) return;
        
        // Update the hue handle position
        double huePercentage = color.GetHue() % 360;
        Canvas.SetLeft(hueSelectHandle, huePercentage);
        SetSelectedColorHue(huePercentage / 360);
  
        // Find the closest pixel location matching the selected color and move the selector there
        Point? closestPixelLocation = FindClosestPixelLocationWithColor(colorSelect, color);
        if (closestPixelLocation.HasValue)
        {
          _selectorLocation.X = closestPixelLocation.Value.X;
          _selectorLocation.Y = closestPixelLocation.Value.Y;
          
          Canvas.SetLeft(colorSelector, _selectorLocation.X - colorSelector.ActualWidth / 2);
          Canvas.SetTop(colorSelector, _selectorLocation.Y - colorSelector.ActualHeight / 2);
        }
        else
        {
          // If no exact match is found, move the selector to the middle instead
          Logging.Warn("Could not locate suitable position for colour selection cursor, falling back to center");
          Canvas.SetLeft(colorSelector, colorSelect.ActualWidth / 2 - colorSelector.ActualWidth / 2);
          Canvas.SetTop(colorSelector, colorSelect.ActualHeight / 2 - colorSelector.ActualHeight / 2);
        }
  
        colorSelect.InvalidateVisual();
      }
      catch (Exception ex)
      {
        Logging.Warn($"Could not update color picker visual elements: {ex.Message}");
      }
    }

    private void Close(object sender, ExecutedRoutedEventArgs e)
    {
      CleanupEventSubscriptions();
      DialogResult = false;
      Close();
    }
    
    private static void SaveToRecentColors(Color color)
    {
      if (RecentlyUsedColors.Contains(color)) return;
      
      RecentlyUsedColors.Insert(0, color);
      if (RecentlyUsedColors.Count > 10)
      {
        RecentlyUsedColors.RemoveAt(10);
      }
    }

    private void SaveColor(object sender, RoutedEventArgs e)
    {
      SaveToRecentColors(SelectedColor);
      CleanupEventSubscriptions();
      DialogResult = true;
      Close();
    }
    
    private void SaveColorToAll(object sender, RoutedEventArgs e)
    {
      ApplyToAll = true;
      SaveColor(sender, e);
    }

    private void SetSelectedColorHue(double hue)
    {
      // Convert the hue to a Color value
      Color color = HslToRgb(hue * 360, 1, 0.5);

      // Set the SelectedColor property to the new Color value
      SelectionColor = color;
    }

    private void colorSelect_MouseDown(object sender, MouseButtonEventArgs e)
    {
      _dragSelector = true;
      Point p = e.GetPosition(colorSelect);
      GetColorPoint(p);
    }

    private void colorSelect_MouseMove(object sender, MouseEventArgs e)
    {
      if (!_dragSelector) return;
      Point p = e.GetPosition(colorSelect);
      GetColorPoint(p);
    }

    private void colorSelect_MouseUp(object sender, MouseButtonEventArgs e)
    {
      _dragSelector = false;
      _selectorLocation = e.GetPosition(colorSelect);
    }

    private void hueSelect_MouseDown(object sender, MouseEventArgs e)
    {
      _dragHue = true;

      // Calculate the canvas position of the handle's top-left corner
      double canvasX = e.GetPosition(hueSelect).X - hueSelectHandle.ActualWidth / 2;
      // constrain inside the element
      canvasX = Math.Max(0, Math.Min(canvasX, hueSelect.ActualWidth - hueSelectHandle.ActualWidth));

      // Set the canvas position of the handle
      Canvas.SetLeft(hueSelectHandle, canvasX);

      // Get the hue value from the canvas position
      SetSelectedColorHue(canvasX / (hueSelect.ActualWidth - hueSelectHandle.ActualWidth));
      
      // Update the SelectedColor to match current selector position
      GetColorPoint(_selectorLocation);
    }

    private void hueSelect_MouseMove(object sender, MouseEventArgs e)
    {
      if (!_dragHue) return;

      // Calculate the canvas position of the handle's top-left corner
      double canvasX = e.GetPosition(hueSelect).X - hueSelectHandle.ActualWidth / 2;
      //constrain inside the element
      canvasX = Math.Max(0, Math.Min(canvasX, hueSelect.ActualWidth - hueSelectHandle.ActualWidth));

      // Set the canvas position of the handle
      Canvas.SetLeft(hueSelectHandle, canvasX);

      // Get the hue value from the canvas position
      SetSelectedColorHue(canvasX / (hueSelect.ActualWidth - hueSelectHandle.ActualWidth));
      
      // Update the SelectedColor to match current selector position
      GetColorPoint(_selectorLocation);
    }

    private void hueSelect_MouseUp(object sender, MouseEventArgs e)
    {
      _dragHue = false;
      
      // Update the SelectedColor to match the final hue/selector combination
      GetColorPoint(_selectorLocation);
    }

    private void GetColorPoint(Point location)
    {
      // Clamp location to the actual bounds of the ColorSelect rectangle
      location.X = Math.Max(0, Math.Min(location.X, colorSelect.ActualWidth - 1));
      location.Y = Math.Max(0, Math.Min(location.Y, colorSelect.ActualHeight - 1));

      SelectedColor = GetColorAtPoint(colorSelect, location);
      colorSelect.InvalidateVisual();
      Canvas.SetLeft(colorSelector, location.X - colorSelector.ActualWidth / 2);
      Canvas.SetTop(colorSelector, location.Y - colorSelector.ActualHeight / 2);
    }

    private static Color GetColorAtPoint(UIElement element, Point point)
    {
        RenderTargetBitmap renderTarget = new RenderTargetBitmap(
          (int)element.RenderSize.Width, (int)element.RenderSize.Height, 96, 96, PixelFormats.Pbgra32
        );
        renderTarget.Render(element);

        CroppedBitmap croppedBitmap = new CroppedBitmap(
          renderTarget, new Int32Rect((int)point.X, (int)point.Y, 1, 1)
        );
        
        byte[] pixels = new byte[4];
        croppedBitmap.CopyPixels(pixels, 4, 0);

        return Color.FromRgb(pixels[2], pixels[1], pixels[0]);
    }

    private void HexTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      string pattern = "^[0-9A-Fa-f]*$";
      Regex regex = new Regex(pattern);
      if (!regex.IsMatch(e.Text))
        e.Handled = true;
    }

    private void RGBTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      // RGB can only accept numbers from 0-255
      Regex regex = new Regex("^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$");

      // get current number and the new text
      string WholeText = (sender as Wpf.Ui.Controls.TextBox).Text + e.Text;

      // check if the new text is a valid number
      e.Handled = !regex.IsMatch(WholeText);
    }
    
    private static Color HslToRgb(double hue, double saturation, double lightness)
    {
      // Calculate the chroma
      double chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;

      // Calculate the hue sector
      double hueSector = hue / 60;

      // Calculate the temporary values for red, green, and blue
      double temp = chroma * (1 - Math.Abs(hueSector % 2 - 1));
      double red = 0, green = 0, blue = 0;

      // Determine the RGB values based on the hue sector
      switch (hueSector)
      {
        case double h when (h >= 0 && h < 1):
          red = chroma;
          green = temp;
          break;
        case double h when (h >= 1 && h < 2):
          red = temp;
          green = chroma;
          break;
        case double h when (h >= 2 && h < 3):
          green = chroma;
          blue = temp;
          break;
        case double h when (h >= 3 && h < 4):
          green = temp;
          blue = chroma;
          break;
        case double h when (h >= 4 && h < 5):
          red = temp;
          blue = chroma;
          break;
        default:
          red = chroma;
          blue = temp;
          break;
      }

      // Calculate the adjusted lightness
      double adjustedLightness = lightness - chroma / 2;

      // Convert the RGB values from the 0-1 range to the 0-255 range
      byte rgbRed = Convert.ToByte((red + adjustedLightness) * 255);
      byte rgbGreen = Convert.ToByte((green + adjustedLightness) * 255);
      byte rgbBlue = Convert.ToByte((blue + adjustedLightness) * 255);

      // Create and return the Color object
      return Color.FromRgb(rgbRed, rgbGreen, rgbBlue);
    }
    
    private static Point? FindClosestPixelLocationWithColor(Rectangle rectangle, Color targetColor)
    {
      // render rectangle to target bitmap, then analyze for closest color match

      // check if rectangle fill is using a VisualBrush
      if (rectangle.Fill is VisualBrush)
      {
        
        int width = (int)rectangle.ActualWidth;
        int height = (int)rectangle.ActualHeight;
        
        // Render the rectangle to a RenderTargetBitmap
        RenderTargetBitmap renderTarget = new RenderTargetBitmap(
          width, height, 96, 96, PixelFormats.Pbgra32);
        rectangle.Measure(new Size(width, height));
        rectangle.Arrange(new Rect(new Size(width, height)));
        renderTarget.Render(rectangle);

        // Freeze the bitmap to improve performance
        renderTarget.Freeze();

        byte[] pixelData = new byte[width * height * 4];
        renderTarget.CopyPixels(pixelData, width * 4, 0);
        
        // Iterate over all pixels to find the one with the closest color
        Point? closestPixel = null;
        double closestDistance = double.MaxValue;

        for (int y = 0; y < height; y++)
        {
          for (int x = 0; x < width; x++)
          {
            int index = (y * width + x) * 4;
            Color pixelColor = Color.FromArgb(
              pixelData[index + 3],
              pixelData[index + 2],
              pixelData[index + 1],
              pixelData[index + 0]);

            double distance = CalculateColorDistance(targetColor, pixelColor);
            
            if (!(distance < closestDistance)) continue;
            
            closestDistance = distance;
            closestPixel = new Point(x, y);
          }
        }

        return closestPixel;
      }

      return null;
    }
    
    private static double CalculateColorDistance(Color color1, Color color2)
    {
      // RGB Euclidean distance
      int deltaR = color1.R - color2.R;
      int deltaG = color1.G - color2.G;
      int deltaB = color1.B - color2.B;

      return Math.Sqrt((deltaR * deltaR) + (deltaG * deltaG) + (deltaB * deltaB));
    }

    /// <summary>
    /// InitializeComponent
    /// </summary>
    [DebuggerNonUserCode()]
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
        if (_contentLoaded) {
            return;
        }
        _contentLoaded = true;
        Uri resourceLocater = new Uri("/RaceDirector;component/views/popups/modals_colorpicker.xaml", UriKind.Relative);
        System.Windows.Application.LoadComponent(this, resourceLocater);
    }
    
    [DebuggerNonUserCode()]
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        switch (connectionId)
        {
        case 1:
            ((CommandBinding)(target)).Executed += new ExecutedRoutedEventHandler(this.Close);
            return;
        case 2:
            this.colorSelect = (Rectangle)target;
            this.colorSelect.MouseDown += new MouseButtonEventHandler(this.colorSelect_MouseDown);
            this.colorSelect.MouseMove += new MouseEventHandler(this.colorSelect_MouseMove);
            this.colorSelect.MouseUp += new MouseButtonEventHandler(this.colorSelect_MouseUp);
            return;
        case 3:
            this.colorSelector = (Ellipse)target;
            this.colorSelector.MouseDown += new MouseButtonEventHandler(this.colorSelect_MouseDown);
            this.colorSelector.MouseMove += new MouseEventHandler(this.colorSelect_MouseMove);
            this.colorSelector.MouseUp += new MouseButtonEventHandler(this.colorSelect_MouseUp);
            return;
        case 4:
            this.hueSelect = (Rectangle)target;
            this.hueSelect.MouseDown += new MouseButtonEventHandler(this.hueSelect_MouseDown);
            this.hueSelect.MouseMove += new MouseEventHandler(this.hueSelect_MouseMove);
            this.hueSelect.MouseUp += new MouseButtonEventHandler(this.hueSelect_MouseUp);
            return;
        case 5:
            this.hueSelectHandle = (Rectangle)target;
            this.hueSelectHandle.MouseDown += new MouseButtonEventHandler(this.hueSelect_MouseDown);
            this.hueSelectHandle.MouseMove += new MouseEventHandler(this.hueSelect_MouseMove);
            this.hueSelectHandle.MouseUp += new MouseButtonEventHandler(this.hueSelect_MouseUp);
            return;
        case 6:
            ((Button)(target)).Click += new RoutedEventHandler(this.SaveColorToAll);
            return;
        case 7:
            ((Button)(target)).Click += new RoutedEventHandler(this.SaveColor);
            return;
        }
        this._contentLoaded = true;
    }
  }
}
