/*
 * Shows a bitmap inside a bordered box and reports mouse presses as click events with coordinates
 * relative to the image size. SetImage encodes the bitmap into a new BMP memory stream on the
 * caller's thread and decodes it on the image's dispatcher; a still-pending update is aborted
 * first, so older frames queued behind a newer one are dropped. Until an update succeeds, a "no
 * image" text is shown in place of the image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
  internal class Image : AppUserControl
  {
    private readonly System.Windows.Controls.Image UIImage;
    private readonly Grid UIGrid;
    private readonly System.Windows.Controls.TextBlock TextNoImage;

    public override UIElement MainControl => UIGrid;
    public override int GridWidth => LabelControl == null ? 2 : 1;

    /// <summary>
    /// Stream behind the most recent SetImage call; each dispatched update disposes the stream that
    /// was current before its own call.
    /// </summary>
    private MemoryStream ImageBuffer = new MemoryStream();
    private DispatcherOperation imageUpdateOperation;


    public Image(string identifier, double width, double height, string label)
      : base(identifier, label)
    {
      UIImage = new System.Windows.Controls.Image();
      if (identifier?.Length > 0)
      {
        UIImage.Name = identifier;
      }
      UIImage.Margin = DefaultMargin;
      // Non-positive sizes leave the image to size itself to its content.
      if(width > 0)
      {
        UIImage.Width = width;
      }
      if(height > 0)
      {
        UIImage.Height = height;
      }
      UIImage.MouseDown += OnMouseDown;
      // Hidden until the first successful update, so only the "no image" text shows.
      UIImage.Visibility = Visibility.Collapsed;

      TextNoImage = new System.Windows.Controls.TextBlock();
      TextNoImage.Text = "no image";
      TextNoImage.HorizontalAlignment = HorizontalAlignment.Center;
      TextNoImage.VerticalAlignment = VerticalAlignment.Center;
      TextNoImage.Margin = new Thickness(4);

      StackPanel stackPanel = new StackPanel();
      stackPanel.Children.Add(TextNoImage);
      stackPanel.Children.Add(UIImage);

      Border border = new Border();
      border.BorderThickness = new Thickness(1);
      border.BorderBrush = System.Windows.Media.Brushes.Gainsboro;
      border.Margin = DefaultMargin;
      border.Child = stackPanel;
      border.VerticalAlignment = VerticalAlignment.Center;

      UIGrid = new Grid();
      UIGrid.Children.Add(border);
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
      System.Windows.Point position = e.GetPosition(UIImage);
      if(!string.IsNullOrEmpty(Identifier))
      {
        // Divides by the rendered size, so a press at (50, 30) on an image drawn at 200 by 120
        // reports 0.25 and 0.25; only presses are reported, never releases.
        RaiseAppUIEvent(new ClickEventWithCoordinate(Identifier, position.X / UIImage.ActualWidth, position.Y / UIImage.ActualHeight, true));
      }
    }

    public void SetImage(Bitmap image)
    {
      if (imageUpdateOperation?.Status == DispatcherOperationStatus.Pending)
      {
        imageUpdateOperation.Abort();
      }

      MemoryStream previousBuffer = ImageBuffer;
      MemoryStream buffer = new MemoryStream();
      // A null image leaves the new buffer empty.
      if (image != null)
      {
        image.Save(buffer, System.Drawing.Imaging.ImageFormat.Bmp);
        buffer.Position = 0;
      }
      ImageBuffer = buffer;

      imageUpdateOperation = UIImage.Dispatcher.BeginInvoke(new Action(() =>
      {
        try
        {
          BitmapImage imageSource = new BitmapImage();
          imageSource.BeginInit();
          imageSource.StreamSource = buffer;
          imageSource.CacheOption = BitmapCacheOption.Default;
          imageSource.EndInit();
          UIImage.Source = imageSource;
          UIImage.Visibility = Visibility.Visible;
          // An empty buffer keeps the "no image" text visible next to the image.
          TextNoImage.Visibility = buffer.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch
        {
          // Decoding errors are swallowed and the placeholder text is shown again.
          TextNoImage.Visibility = Visibility.Visible;
          UIImage.Visibility = Visibility.Collapsed;
        }
        finally
        {
          // Runs whether decoding succeeds or fails, so the earlier stream is released either way.
          previousBuffer.Dispose();
        }
      }));
    }
  }
}
