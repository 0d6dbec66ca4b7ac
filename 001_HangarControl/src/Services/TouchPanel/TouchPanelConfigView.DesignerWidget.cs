/*
 * Builds the designer-canvas visual for one touch panel widget: a Border whose inner Grid stacks
 * layers chosen by the widget's type and settings, with later children drawn above earlier ones.
 * Image widgets take an early return with their own Border. Every other type runs through the
 * WebView, icon, top label, gauge, main label, display value and zone sections in that order, then
 * shares one Border that applies background, selection or user border, rotation, context menu and
 * drag handler. Web snapshots and gauge bitmaps come from caches held by the view; on a miss the
 * method shows a placeholder or an older bitmap and requests a render instead of waiting.
 * Selection is read from _selectedWidgets, and most bad colours, fonts, files and templates are
 * caught and fall back silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HangarControl.Services.StreamDeck;
using Microsoft.Win32;
using UserControl = System.Windows.Controls.UserControl;
using Application = System.Windows.Application;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelConfigView : Window
{
    /// <summary>
    /// Returns a new element on each call. The widget is stored as the Border's Tag so the mouse
    /// handler can recover it from the sender.
    /// </summary>
    private Border CreateDesignerWidget(TouchPanelWidget widget)
    {
        // Read once up front; both the image path and the general path use it for the border
        // colour and for the resize handle decision.
        bool isSelected = _selectedWidgets.Contains(widget);

        // With hit testing off for the grid, none of its layers catch the mouse, so presses fall
        // through to the enclosing Border that carries the drag handler.
        Grid innerGrid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = false
        };

        // Image widget — render bitmap or SVG
        if (widget.Type == WidgetType.Image && !string.IsNullOrEmpty(widget.ImageAsset))
        {
            // The asset path picks the renderer: a .svg extension in any case goes to
            // AddSvgImagePreview, any other path is loaded as a bitmap, and a null path adds no
            // image at all.
            string? imgPath = TouchPanelStore.GetAssetPath(widget.ImageAsset);
            if (imgPath != null && imgPath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    RectangleGeometry? clip = null;
                    // Crop values are percentages of the widget size taken in from each edge.
                    // Example: W = 200, CropLeft = 10, CropRight = 20 gives cx = 20 and a right
                    // edge cw = 160, so the clip is 140 wide. Math.Max keeps the size at least 1
                    // when crops overlap, e.g. 60 + 60 gives 80 − 120, clamped to 1.
                    if (widget.CropTop > 0 || widget.CropRight > 0 || widget.CropBottom > 0 || widget.CropLeft > 0)
                    {
                        double cx = widget.W * widget.CropLeft / 100.0;
                        double cy = widget.H * widget.CropTop / 100.0;
                        double cw = widget.W * (1 - widget.CropRight / 100.0);
                        double ch = widget.H * (1 - widget.CropBottom / 100.0);
                        clip = new RectangleGeometry(new Rect(cx, cy, Math.Max(1, cw - cx), Math.Max(1, ch - cy)));
                    }
                    // On this path the clip is built here but handed to AddSvgImagePreview rather
                    // than set directly; a null ImageFit is passed as "fill".
                    AddSvgImagePreview(innerGrid, imgPath, widget.W, widget.H, widget.ImageFit ?? "fill", clip);
                }
                catch { }
            }
            else if (imgPath != null)
            {
                try
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad makes EndInit read the whole file, so the image does not keep the
                    // file open afterwards; Freeze then makes the bitmap read-only.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(imgPath);
                    bi.EndInit();
                    bi.Freeze();
                    // Maps ImageFit to WPF stretching: "contain" keeps aspect inside the box,
                    // "cover" keeps aspect and fills the box with overflow, and null or any other
                    // value stretches to fill.
                    Stretch stretch = (widget.ImageFit ?? "fill") switch
                    {
                        "contain" => Stretch.Uniform,
                        "cover" => Stretch.UniformToFill,
                        _ => Stretch.Fill
                    };
                    Image imageCtrl = new Image
                    {
                        Source = bi,
                        Stretch = stretch,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    // Same percentage crop as the SVG path, applied directly as the Image's Clip
                    // in widget coordinates.
                    if (widget.CropTop > 0 || widget.CropRight > 0 || widget.CropBottom > 0 || widget.CropLeft > 0)
                    {
                        double cx = widget.W * widget.CropLeft / 100.0;
                        double cy = widget.H * widget.CropTop / 100.0;
                        double cw = widget.W * (1 - widget.CropRight / 100.0);
                        double ch = widget.H * (1 - widget.CropBottom / 100.0);
                        imageCtrl.Clip = new RectangleGeometry(new Rect(cx, cy, Math.Max(1, cw - cx), Math.Max(1, ch - cy)));
                    }
                    innerGrid.Children.Add(imageCtrl);
                }
                catch { }
            }
            // A missing or unloadable file leaves the grid empty, but a bordered widget is still
            // returned; its Border has a transparent rather than null background, which WPF still
            // hit-tests, so the empty widget can be dragged.
            innerGrid.Background = Brushes.Transparent;

            SolidColorBrush imgBorderBrush;
            double imgBorderThickness;
            // Selection overrides the user border. A user border is drawn only with a positive
            // width and a colour other than empty, "transparent" or "none"; a colour
            // ConvertFromString rejects gives a transparent brush at the requested width.
            if (isSelected)
            {
                imgBorderBrush = Accent;
                imgBorderThickness = 2;
            }
            else if (widget.BorderWidth > 0 && !string.IsNullOrEmpty(widget.BorderColor) &&
                     widget.BorderColor != "transparent" && widget.BorderColor != "none")
            {
                try { imgBorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(widget.BorderColor)!); }
                catch { imgBorderBrush = Brushes.Transparent; }
                imgBorderThickness = widget.BorderWidth;
            }
            else
            {
                imgBorderBrush = Brushes.Transparent;
                imgBorderThickness = 0;
            }

            // Unlike the general Border, this one never uses the widget's BackgroundColor and does
            // not clip its content.
            Border imgBorder = new Border
            {
                Width = widget.W,
                Height = widget.H,
                Background = Brushes.Transparent,
                BorderBrush = imgBorderBrush,
                BorderThickness = new Thickness(imgBorderThickness),
                CornerRadius = new CornerRadius(widget.CornerRadius),
                Child = innerGrid,
                Cursor = Cursors.SizeAll,
                Tag = widget,
                ClipToBounds = false
            };
            // The handler takes the widget from the sender's Tag; the general path wires up the
            // same handler.
            imgBorder.MouseLeftButtonDown += (s, e) => OnImageWidgetMouseDown((TouchPanelWidget)((Border)s).Tag, (Border)s, e);
            imgBorder.ContextMenu = BuildWidgetContextMenu(widget);
            // The rotation is a render transform about the centre (W/2, H/2), so it turns the
            // drawing without changing the layout box the canvas positions.
            double imgDesignerRot = DesignerRotationFor(widget);
            if (imgDesignerRot != 0)
                imgBorder.RenderTransform = new System.Windows.Media.RotateTransform(imgDesignerRot, widget.W / 2, widget.H / 2);
            // The handle is added only when exactly one widget is selected, so a multi-selection
            // shows accent borders but no handle.
            if (isSelected && _selectedWidgets.Count == 1)
                AddResizeHandle(widget, imgBorder);
            return imgBorder;
        }

        // WebView widget
        if (widget.Type == WidgetType.WebView)
        {
            // The trimmed URL is the snapshot cache key, so URLs differing only in surrounding
            // spaces share one snapshot.
            string? wvUrl = widget.WebViewUrl?.Trim();
            if (!string.IsNullOrEmpty(wvUrl) && _webViewSnapshotCache.TryGetValue(wvUrl, out BitmapSource? cachedSnap))
            {
                innerGrid.Children.Add(new Image
                {
                    Source = cachedSnap,
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                });
            }
            else
            {
                // A cache miss with a URL asks EnsureWebViewSnapshot for one and shows the preview
                // text meanwhile; with no URL nothing is requested and the text prompts for one.
                // Alpha 102 of 255 makes the backdrop about 40% opaque.
                if (!string.IsNullOrEmpty(wvUrl))
                    EnsureWebViewSnapshot(wvUrl);
                innerGrid.Children.Add(new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(102, 16, 16, 16)),
                    Child = new TextBlock
                    {
                        Text = string.IsNullOrEmpty(wvUrl) ? "Web View\n(no URL — click GlassOut to pick a panel)" : "GlassOut preview…",
                        Foreground = FgDim,
                        FontSize = 11,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }
        }

        // Icon background (drawn first, behind text)
        if (!string.IsNullOrEmpty(widget.IconId))
        {
            try
            {
                // The icon is rendered at twice its set size but never below 72 px, then stretched
                // to the widget. IconSize 20 gives max(40, 72) = 72; 0 uses 36 and also gives 72;
                // 50 gives 100.
                int renderSize = Math.Max((widget.IconSize > 0 ? widget.IconSize : 36) * 2, 72);
                string iconBg = widget.BackgroundColor ?? "#2D2D30";
                // Icon colour falls back to TextColor, then white; the background falls back to a
                // fixed dark grey.
                string iconColor = widget.IconColor ?? widget.TextColor ?? "#FFFFFF";
                var renderOpts = new IconRenderOptions
                {
                    Size = renderSize,
                    BackgroundColor = iconBg,
                    IconColor = iconColor,
                    OnText = widget.IconOnText,
                    OffText = widget.IconOffText
                };
                byte[] pngBytes = IconLibrary.Instance.RenderIcon(widget.IconId, renderOpts);

                // The stream is disposed when the try block ends; OnLoad has already decoded the
                // PNG at EndInit, so the frozen bitmap does not depend on it.
                using var ms = new MemoryStream(pngBytes);
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();

                Image iconImg = new Image
                {
                    Source = bmp,
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                // Added before any text, so labels and values added later are drawn on top of the
                // icon.
                innerGrid.Children.Add(iconImg);
            }
            catch { }
        }

        // Main label alignment
        VerticalAlignment mainLabelV;
        // Null or unrecognised alignment values centre the label. mainLabelH and mainLabelTA read
        // the same LabelHAlign, so the box position and the text alignment always agree.
        switch (widget.LabelVAlign) { case "top": mainLabelV = VerticalAlignment.Top; break; case "bottom": mainLabelV = VerticalAlignment.Bottom; break; default: mainLabelV = VerticalAlignment.Center; break; }

        HorizontalAlignment mainLabelH;
        switch (widget.LabelHAlign) { case "left": mainLabelH = HorizontalAlignment.Left; break; case "right": mainLabelH = HorizontalAlignment.Right; break; default: mainLabelH = HorizontalAlignment.Center; break; }

        TextAlignment mainLabelTA;
        switch (widget.LabelHAlign) { case "left": mainLabelTA = TextAlignment.Left; break; case "right": mainLabelTA = TextAlignment.Right; break; default: mainLabelTA = TextAlignment.Center; break; }

        // Top label
        if (!string.IsNullOrEmpty(widget.TopLabel))
        {
            // TopLabelColor falls back to TextColor; if neither can be read as a colour, including
            // both being null, the dim foreground brush is used.
            SolidColorBrush topLabelBrush;
            try { topLabelBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(widget.TopLabelColor ?? widget.TextColor)!); }
            catch { topLabelBrush = FgDim; }
            // The top label is pinned to the top edge whatever LabelVAlign says and shares only
            // the horizontal alignment with the main label; its offsets act as left and top
            // margins, and its size defaults to 10.
            innerGrid.Children.Add(new TextBlock
            {
                Text = widget.TopLabel,
                FontSize = widget.TopLabelFontSize > 0 ? widget.TopLabelFontSize : 10,
                Foreground = topLabelBrush,
                TextAlignment = mainLabelTA,
                HorizontalAlignment = mainLabelH,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(widget.TopLabelOffsetX, widget.TopLabelOffsetY, 0, 0)
            });
        }

        // textColor is the default brush for the main label and for every display value and value
        // label below.
        SolidColorBrush textColor;
        try { textColor = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(widget.TextColor ?? "#FFFFFF")!); }
        catch { textColor = FgNormal; }

        string displayLabel = widget.Label;
        if (widget.Type == WidgetType.Gauge && !string.IsNullOrEmpty(widget.GaugeId))
        {
            var manifest = GaugeLibraryStore.GetManifest(widget.GaugeId);
            if (string.IsNullOrEmpty(displayLabel))
                displayLabel = manifest?.Name ?? widget.GaugeId;
            // Everything from loading the template to queueing the render sits in one try, so any
            // exception leaves the grid without a gauge preview.
            try
            {
                string gaugeTemplate = GaugeLibraryStore.GetGaugeHtml(widget.GaugeId);
                if (gaugeTemplate != null)
                {
                    // Settings are applied to the template first, so the template hash in the
                    // cache key below changes whenever the settings change the resulting text.
                    gaugeTemplate = GaugeLibraryStore.WithSettings(gaugeTemplate, widget.GaugeId, widget.GaugeSettings);
                    // keyColor paints the page background and, for plain SVG, a rect behind the
                    // gauge; keyTransparent is always true here and is passed through to
                    // RenderGaugeBitmap.
                    string keyColor = "#FF00FF";
                    bool keyTransparent = true;
                    string blankHtml;
                    // Two template shapes: an SVG wrapping its HTML in a foreignObject, whose HTML
                    // is lifted out and scaled with CSS, and any other template, which is placed
                    // in the page as it is.
                    if (gaugeTemplate.TrimStart().StartsWith("<svg", StringComparison.OrdinalIgnoreCase) && gaugeTemplate.Contains("foreignObject"))
                    {
                        int vbW = 640, vbH = 200;
                        // The pattern captures the last two whitespace-separated integers of
                        // viewBox, i.e. width and height: viewBox="0 0 640 200" gives 640 and 200.
                        // Without a match the 640 × 200 defaults stay.
                        Match vbMatch = Regex.Match(gaugeTemplate, "viewBox\\s*=\\s*\"[^\"]*?(\\d+)\\s+(\\d+)\\s*\"");
                        if (vbMatch.Success) { int.TryParse(vbMatch.Groups[1].Value, out vbW); int.TryParse(vbMatch.Groups[2].Value, out vbH); }
                        // divPart runs from "<div xmlns" up to but not including
                        // "</foreignObject>"; scriptPart is everything from the last "<script>" to
                        // the end of the template. Either stays empty if its markers are missing
                        // or out of order.
                        int divStart = gaugeTemplate.IndexOf("<div xmlns", StringComparison.OrdinalIgnoreCase);
                        int divEnd = gaugeTemplate.IndexOf("</foreignObject>", StringComparison.OrdinalIgnoreCase);
                        int scriptStart = gaugeTemplate.LastIndexOf("<script>", StringComparison.OrdinalIgnoreCase);
                        string divPart = "";
                        string scriptPart = "";
                        if (divStart >= 0 && divEnd > divStart) divPart = gaugeTemplate.Substring(divStart, divEnd - divStart);
                        if (scriptStart >= 0) scriptPart = gaugeTemplate.Substring(scriptStart);
                        // Uniform fit of the viewBox into the widget, centred. W = 320, H = 200
                        // with 640 × 200 gives scales 0.5 and 1.0, fitScale 0.5, offsetX (320 −
                        // 320)/2 = 0 and offsetY (200 − 100)/2 = 50.
                        double fitScaleX = widget.W / vbW;
                        double fitScaleY = widget.H / vbH;
                        double fitScale = System.Math.Min(fitScaleX, fitScaleY);
                        double offsetX = (widget.W - vbW * fitScale) / 2.0;
                        double offsetY = (widget.H - vbH * fitScale) / 2.0;
                        // Numbers are formatted with the invariant culture so CSS always gets '.'
                        // decimals. The empty writeValue defined first makes any writeValue call
                        // from the gauge script do nothing in this preview.
                        blankHtml = "<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">" +
                            "<script>function writeValue(){}</script>" +
                            "<style>*{margin:0;padding:0;box-sizing:border-box;}html,body{width:100%;height:100%;overflow:hidden;background:" + keyColor + ";}</style>" +
                            "</head><body>" +
                            "<div style=\"position:absolute;left:" + offsetX.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "px;top:" + offsetY.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "px;transform:scale(" + fitScale.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ");transform-origin:top left;\">" +
                            divPart + "</div>" + scriptPart + "</body></html>";
                    }
                    else
                    {
                        string svgContent = gaugeTemplate;
                        // Always true here, so plain SVG templates get the key-colour rect
                        // whenever an opening svg tag is found.
                        if (keyTransparent)
                        {
                            var svgTag = Regex.Match(gaugeTemplate, "<svg\\b[^>]*>", RegexOptions.IgnoreCase);
                            if (svgTag.Success)
                            {
                                var inv = System.Globalization.CultureInfo.InvariantCulture;
                                double vbX = 0, vbY = 0, vbW = 1000, vbH = 1000;
                                // Reads x, y, width and height, allowing decimals and minus signs;
                                // without a viewBox the rect covers 0 0 1000 1000, and a component
                                // that fails to parse becomes 0.
                                var vbMatch = Regex.Match(svgTag.Value, "viewBox\\s*=\\s*[\"']\\s*([\\d.\\-]+)\\s+([\\d.\\-]+)\\s+([\\d.\\-]+)\\s+([\\d.\\-]+)");
                                if (vbMatch.Success)
                                {
                                    double.TryParse(vbMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, inv, out vbX);
                                    double.TryParse(vbMatch.Groups[2].Value, System.Globalization.NumberStyles.Float, inv, out vbY);
                                    double.TryParse(vbMatch.Groups[3].Value, System.Globalization.NumberStyles.Float, inv, out vbW);
                                    double.TryParse(vbMatch.Groups[4].Value, System.Globalization.NumberStyles.Float, inv, out vbH);
                                }
                                string keyRect = $"<rect x='{vbX.ToString(inv)}' y='{vbY.ToString(inv)}' width='{vbW.ToString(inv)}' height='{vbH.ToString(inv)}' fill='{keyColor}'/>";
                                // Inserted right after the opening svg tag, the rect becomes the
                                // first child and is painted beneath all of the gauge's own
                                // content.
                                svgContent = gaugeTemplate.Insert(svgTag.Index + svgTag.Length, keyRect);
                            }
                        }
                        // Unlike the foreignObject branch, this page stretches: the CSS and the
                        // DOMContentLoaded script force every svg to 100% with preserveAspectRatio
                        // none, so the gauge fills the widget's aspect ratio instead of being
                        // letterboxed.
                        blankHtml = "<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">" +
                            "<script>function writeValue(){}</script>" +
                            "<style>*{margin:0!important;padding:0!important;box-sizing:border-box;}" +
                            "html,body{width:100%;height:100%;overflow:hidden;background:" + keyColor + ";}" +
                            "body>svg{width:100%!important;height:100%!important;max-width:100%!important;max-height:100%!important;padding:0!important;margin:0!important;}" +
                            "svg{width:100%!important;height:100%!important;max-width:100%!important;max-height:100%!important;display:block!important;}</style>" +
                            "<script>document.addEventListener('DOMContentLoaded',function(){var s=document.querySelectorAll('svg');for(var i=0;i<s.length;i++){s[i].setAttribute('preserveAspectRatio','none');s[i].style.width='100%';s[i].style.height='100%';}});</script>" +
                            "</head><body>" + svgContent + "</body></html>";
                    }

                    var fullHtmlLocal = blankHtml;
                    // The Image is added before its source is known, so the layer exists whether
                    // the source comes from the exact cache entry, another entry for the gauge, or
                    // nothing yet.
                    Image previewImage = new Image { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                    innerGrid.Children.Add(previewImage);

                    // Truncated to whole pixels, e.g. W = 120.7 gives 120; the same values go into
                    // both the cache key and the render request so the two agree.
                    int capturedW = (int)widget.W;
                    int capturedH = (int)widget.H;
                    bool capturedKeyTransparent = keyTransparent;
                    // Key layout is GaugeId|WxH|keyColor|hash, e.g. "gid|320x200|#FF00FF|"
                    // followed by the template hash, so a change of size, key colour or applied
                    // settings yields a different key.
                    string cacheKey = $"{widget.GaugeId}|{capturedW}x{capturedH}|{keyColor}|{gaugeTemplate.GetHashCode()}";
                    if (_gaugeBitmapCache.TryGetValue(cacheKey, out BitmapImage? cachedBmp))
                    {
                        previewImage.Source = cachedBmp;
                    }
                    else
                    {
                        // While the exact bitmap is missing, the first cached bitmap for the same
                        // gauge is shown stretched, even one of another size or settings. The "|"
                        // in the prefix stops id "a" from matching keys of "ab".
                        string? sizeMatch = _gaugeBitmapCache.Keys.FirstOrDefault(k =>
                            k.StartsWith(widget.GaugeId + "|", StringComparison.Ordinal));
                        if (sizeMatch != null)
                            previewImage.Source = _gaugeBitmapCache[sizeMatch];
                        // _gaugeRendersInFlight keeps repeated rebuilds of the same widget from
                        // queuing the same render more than once.
                        if (!_gaugeRendersInFlight.Contains(cacheKey))
                        {
                            _gaugeRendersInFlight.Add(cacheKey);
                            string capturedCacheKey = cacheKey;
                            // Background priority runs the render after the dispatcher's
                            // higher-priority work such as input and layout, so this method
                            // returns without waiting; the lambda uses the captured copies rather
                            // than reading the widget later.
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                            {
                                RenderGaugeBitmap(fullHtmlLocal, capturedW, capturedH, capturedKeyTransparent, capturedCacheKey);
                            }));
                        }
                    }
                }
            }
            catch { }
        }

        // Main label (hidden for Gauge, WebView, TargetZone, TransparentZone widgets)
        if (widget.Type != WidgetType.Gauge || string.IsNullOrEmpty(widget.GaugeId))
        {
            // A Gauge without a GaugeId falls through and gets a label like other widgets; WebView
            // and both zone types never get the main label.
            if (widget.Type != WidgetType.WebView &&
                widget.Type != WidgetType.TargetZone &&
                widget.Type != WidgetType.TransparentZone)
            {
                // An unreadable FontFamily name is ignored and the TextBlock keeps its inherited
                // font.
                FontFamily? mainFontFamily = null;
                if (!string.IsNullOrEmpty(widget.FontFamily))
                {
                    try { mainFontFamily = new FontFamily(widget.FontFamily); } catch { /* invalid family */ }
                }
                // MaxWidth = W makes long labels wrap inside the widget; the offsets are applied
                // as left and top margins on top of the aligned position.
                TextBlock labelText = new TextBlock
                {
                    Text = displayLabel,
                    FontSize = widget.FontSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = textColor,
                    TextAlignment = mainLabelTA,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = widget.W,
                    HorizontalAlignment = mainLabelH,
                    VerticalAlignment = mainLabelV,
                    Margin = new Thickness(widget.LabelOffsetX, widget.LabelOffsetY, 0, 0)
                };
                if (mainFontFamily != null)
                    labelText.FontFamily = mainFontFamily;
                innerGrid.Children.Add(labelText);
            }
        }

        // Display value bindings (shown live when simulator is running)
        List<DisplayValueBinding> displayValues = widget.GetEffectiveDisplayValues();
        // No canvas is added when there are no bindings. The canvas clips to the widget, so offset
        // values cannot spill outside it.
        if (displayValues.Count > 0)
        {
            Canvas valCanvas = new Canvas
            {
                Width = widget.W,
                Height = widget.H,
                IsHitTestVisible = false,
                ClipToBounds = true
            };
            foreach (DisplayValueBinding dv in displayValues)
            {
                // Font size falls back per binding: the binding's size, then the widget's
                // ValueFontSize, then its FontSize. A binding size of 0 with ValueFontSize 14
                // gives 14.
                double dvFontSize = dv.FontSize > 0
                    ? dv.FontSize
                    : widget.ValueFontSize > 0
                        ? widget.ValueFontSize
                        : widget.FontSize;

                SolidColorBrush dvTextBrush;
                try
                {
                    // An empty or unreadable binding colour uses the widget text brush.
                    dvTextBrush = !string.IsNullOrEmpty(dv.Color)
                        ? new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(dv.Color)!)
                        : textColor;
                }
                catch { dvTextBrush = textColor; }

                TextAlignment dvAlign;
                switch (dv.Align) { case "left": dvAlign = TextAlignment.Left; break; case "right": dvAlign = TextAlignment.Right; break; default: dvAlign = TextAlignment.Center; break; }

                FontFamily? dvFontFamily = null;
                if (!string.IsNullOrEmpty(dv.FontFamily))
                {
                    try { dvFontFamily = new FontFamily(dv.FontFamily); } catch { /* invalid family */ }
                }

                // "---" stays when the runtime is not running, the variable read returns null, or
                // anything in the read throws.
                string valueText = "---";
                try
                {
                    double? liveVal = null;
                    if (TouchPanelRuntime.Instance.IsRunning)
                        liveVal = ReadDesignerVariable(dv.VarType, dv.Variable, dv.Units);
                    if (liveVal.HasValue)
                    {
                        // Format defaults to "F1", and a format string ToString rejects falls back
                        // to "F1"; formatting uses the current culture, so 12.345 becomes "12.3"
                        // with a culture-dependent decimal separator.
                        string fmt = dv.Format ?? "F1";
                        try { valueText = liveVal.Value.ToString(fmt); }
                        catch { valueText = liveVal.Value.ToString("F1"); }
                    }
                }
                catch { }

                if (!string.IsNullOrEmpty(dv.Label))
                {
                    // Label size defaults to 65% of the value size but not below 8: a value size
                    // of 20 gives 13, and 10 gives 6.5, raised to 8.
                    double labelSize = dv.LabelFontSize > 0 ? dv.LabelFontSize : Math.Max(8, dvFontSize * 0.65);
                    SolidColorBrush labelBrush;
                    if (!string.IsNullOrEmpty(dv.LabelColor))
                    {
                        try
                        {
                            labelBrush = new SolidColorBrush(
                                (System.Windows.Media.Color)ColorConverter.ConvertFromString(dv.LabelColor)!);
                        }
                        catch
                        {
                            labelBrush = dvTextBrush;
                        }
                    }
                    else
                    {
                        // Cloned before setting Opacity so the shared text brush, which may be
                        // frozen, is left unchanged; a clone is modifiable. The default label is
                        // the value colour at 60% opacity.
                        labelBrush = dvTextBrush.Clone();
                        labelBrush.Opacity = 0.6;
                    }
                    // Label and value are each W wide starting at their own offset, so alignment
                    // applies within that box; a positive X offset pushes part of the box past the
                    // right edge, where the canvas clips it.
                    TextBlock labelTb = new TextBlock
                    {
                        Text = dv.Label,
                        FontSize = labelSize,
                        Foreground = labelBrush,
                        TextAlignment = dvAlign,
                        Width = widget.W
                    };
                    if (dvFontFamily != null) labelTb.FontFamily = dvFontFamily;
                    Canvas.SetLeft(labelTb, dv.LabelOffsetX);
                    Canvas.SetTop(labelTb, dv.LabelOffsetY);
                    valCanvas.Children.Add(labelTb);
                }

                // A value too long for the W-wide box is cut with an ellipsis.
                TextBlock valTb = new TextBlock
                {
                    Text = valueText,
                    FontSize = dvFontSize,
                    Foreground = dvTextBrush,
                    TextAlignment = dvAlign,
                    Width = widget.W,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                if (dvFontFamily != null) valTb.FontFamily = dvFontFamily;
                Canvas.SetLeft(valTb, dv.OffsetX);
                Canvas.SetTop(valTb, dv.OffsetY);
                valCanvas.Children.Add(valTb);
            }
            innerGrid.Children.Add(valCanvas);
        }

        // TargetZone: render idle state
        if (widget.Type == WidgetType.TargetZone)
        {
            System.Windows.Media.Color zoneColor = ParseHexColor(
                widget.ZoneIdleFillColor);
            System.Windows.Media.Color zoneBorderColor = ParseHexColor(
                widget.ZoneIdleBorderColor);

            // Only "circle" in any case gives an ellipse; any other shape value, including null,
            // draws a rectangle with 6 px rounded corners.
            System.Windows.Shapes.Shape zoneShape = string.Equals(widget.ZoneShape, "circle",
                StringComparison.OrdinalIgnoreCase)
                ? new System.Windows.Shapes.Ellipse()
                : new System.Windows.Shapes.Rectangle { RadiusX = 6, RadiusY = 6 };

            // The idle border is a 2 px dash of 4 on, 3 off.
            if (widget.ZoneIdleShowBorder)
            {
                zoneShape.Stroke = new SolidColorBrush(zoneBorderColor);
                zoneShape.StrokeThickness = 2;
                zoneShape.StrokeDashArray = new DoubleCollection { 4, 3 };
            }

            if (widget.ZoneIdleShowFill)
            {
                // Fill uses the idle colour at alpha 51 of 255, about 20%, ignoring the colour's
                // own alpha; with fill off a transparent brush is set instead.
                zoneShape.Fill = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(51, zoneColor.R, zoneColor.G, zoneColor.B));
            }
            else
            {
                zoneShape.Fill = Brushes.Transparent;
            }

            innerGrid.Children.Add(zoneShape);

            if (widget.ZoneIdleShowLabel)
            {
                // A null ZoneActions list counts as 0. An empty label or the default "TargetZone"
                // shows "Zone (n)"; Label "Flaps" with three actions shows "Flaps (3)". The label
                // colour falls back to the border colour.
                int actionCount = widget.ZoneActions?.Count ?? 0;
                System.Windows.Media.Color zoneLabelColor = string.IsNullOrWhiteSpace(widget.ZoneIdleLabelColor)
                    ? zoneBorderColor
                    : ParseHexColor(widget.ZoneIdleLabelColor);
                TextBlock zoneLabel = new TextBlock
                {
                    Text = string.IsNullOrEmpty(widget.Label) || widget.Label == "TargetZone"
                        ? $"Zone ({actionCount})"
                        : $"{widget.Label} ({actionCount})",
                    Foreground = new SolidColorBrush(zoneLabelColor),
                    FontSize = widget.ZoneLabelFontSize > 0 ? widget.ZoneLabelFontSize : 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                if (!string.IsNullOrWhiteSpace(widget.ZoneLabelFontFamily))
                {
                    try
                    {
                        zoneLabel.FontFamily = new FontFamily(widget.ZoneLabelFontFamily);
                    }
                    catch { }
                }
                innerGrid.Children.Add(zoneLabel);
            }
        }

        if (widget.Type == WidgetType.TransparentZone)
        {
            // A fixed light blue is used whatever the widget's colours, with fill alpha 24 of 255,
            // about 9%; the label reads "Transparent" when empty or left at the default.
            System.Windows.Media.Color zoneColor = System.Windows.Media.Color.FromRgb(51, 192, 255);
            innerGrid.Children.Add(new System.Windows.Shapes.Rectangle
            {
                RadiusX = 4,
                RadiusY = 4,
                Stroke = new SolidColorBrush(zoneColor),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 5, 3 },
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(24, zoneColor.R, zoneColor.G, zoneColor.B))
            });
            innerGrid.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(widget.Label) || widget.Label == "TransparentZone" ? "Transparent" : widget.Label,
                Foreground = new SolidColorBrush(zoneColor),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            });
        }

        // Widget border (selection / user border)
        SolidColorBrush bBrush;
        double bThickness;
        SolidColorBrush bgBrush;
        // Gauge widgets are transparent containers — the SVG inside draws its own background
        if (widget.Type == WidgetType.Gauge && !string.IsNullOrEmpty(widget.GaugeId))
            bgBrush = Brushes.Transparent;
        else if (widget.Type == WidgetType.WebView
            || widget.Type == WidgetType.TargetZone
            || widget.Type == WidgetType.TransparentZone)
            bgBrush = Brushes.Transparent;
        else
        {
            // Other types parse BackgroundColor; a null or unreadable value gives BgWidget.
            try { bgBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(widget.BackgroundColor)!); }
            catch { bgBrush = BgWidget; }
        }

        // Same border rule as the image path: selection wins, then a visible user border, else
        // none.
        if (isSelected)
        {
            bBrush = Accent;
            bThickness = 2;
        }
        else if (widget.BorderWidth > 0 && !string.IsNullOrEmpty(widget.BorderColor) &&
            widget.BorderColor != "transparent" && widget.BorderColor != "none")
        {
            try { bBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(widget.BorderColor)!); }
            catch { bBrush = Brushes.Transparent; }
            bThickness = widget.BorderWidth;
        }
        else
        {
            bBrush = Brushes.Transparent;
            bThickness = 0;
        }

        // Unlike the image Border, this one uses the widget's background and keeps the default
        // clipping setting.
        Border border = new Border
        {
            Width = widget.W,
            Height = widget.H,
            Background = bgBrush,
            BorderBrush = bBrush,
            BorderThickness = new Thickness(bThickness),
            CornerRadius = new CornerRadius(widget.CornerRadius),
            Child = innerGrid,
            Cursor = Cursors.SizeAll,
            Tag = widget
        };

        // The same Tag-based handler as the image path, so both kinds of widget are dragged the
        // same way.
        border.MouseLeftButtonDown += (s, e) => OnImageWidgetMouseDown((TouchPanelWidget)((Border)s).Tag, (Border)s, e);

        border.ContextMenu = BuildWidgetContextMenu(widget);
        double designerRot = DesignerRotationFor(widget);
        if (designerRot != 0)
            border.RenderTransform = new System.Windows.Media.RotateTransform(designerRot, widget.W / 2, widget.H / 2);

        // As on the image path, the resize handle appears only for a single selection.
        if (isSelected && _selectedWidgets.Count == 1)
            AddResizeHandle(widget, border);

        return border;
    }
}
