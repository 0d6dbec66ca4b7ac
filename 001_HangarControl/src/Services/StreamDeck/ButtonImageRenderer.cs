using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.StreamDeck
{
	/// <summary>
	/// Renders bitmap images for Stream Deck buttons using System.Drawing.
	/// </summary>
	public static class ButtonImageRenderer
	{
		/// <summary>
		/// Renders a button bitmap with custom background, icon, and label.
		/// </summary>
		/// <param name="width">Button width in pixels</param>
		/// <param name="height">Button height in pixels</param>
		/// <param name="config">Display configuration (null = blank button)</param>
		/// <returns>Bitmap data in correct pixel format for device</returns>
		public static byte[] RenderButton(int width, int height, StreamDeckBindingsStore.DisplayConfig config)
		{
			// A null config renders a plain black button, with no background, icon or SimVar
			// subscription.
			if (config == null)
				return RenderBlankButton(width, height);

			// Subscribe to any {Variable|Units} tokens in the label for auto-refresh
			if (!string.IsNullOrWhiteSpace(config.Label))
				EnsureSimVarsSubscribed(config.Label);

			// 24bpp matches the format ConvertToBgr24 locks. GDI+ stores these pixels as B,G,R in
			// memory, so the bytes need no channel swap.
			using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			using var g = Graphics.FromImage(bitmap);
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

			// 1. Draw background
			var bgColor = ParseColor(config.BackgroundColor) ?? Color.FromArgb(26, 26, 26);
			using (var bgBrush = new SolidBrush(bgColor))
			{
				g.FillRectangle(bgBrush, 0, 0, width, height);
			}

			// 2. Draw icon (if present)
			bool hasIcon = !string.IsNullOrWhiteSpace(config.IconPath) && File.Exists(config.IconPath);
			if (hasIcon)
			{
				// A load failure clears hasIcon, so the label falls back to its stored position
				// instead of the lowered 55% spot.
				try
				{
					using var icon = Image.FromFile(config.IconPath);
					// Scale icon to fit in upper 50% of button, centered with more padding
					int iconSize = (int)(Math.Min(width, height) * 0.5);
					int iconX = (width - iconSize) / 2;
					// Position icon higher if there's a label, otherwise center
					int iconY = string.IsNullOrWhiteSpace(config.Label) ? (height - iconSize) / 2 : (int)(height * 0.2);
					g.DrawImage(icon, iconX, iconY, iconSize, iconSize);
				}
				catch
				{
					// If icon fails to load, just skip it
					hasIcon = false;
				}
			}

			// 3. Draw label text with word wrapping
			if (!string.IsNullOrWhiteSpace(config.Label))
			{
				// Process {Variable|Units|Format} SimVar tokens in label
				var labelWithValues = ProcessSimVarTokens(config.Label);
				// Only the text fields are copied, so the stored Label keeps its raw tokens for
				// the next refresh.
				var configWithValues = new StreamDeckBindingsStore.DisplayConfig
				{
					Label = labelWithValues,
					TextColor = config.TextColor,
					FontSize = config.FontSize,
					Bold = config.Bold,
					TextPosition = config.TextPosition
				};
				DrawMultiLineText(g, configWithValues, width, height, hasIcon);
			}

			return ConvertToBgr24(bitmap);
		}

		/// <summary>
		/// Draws multi-line text with word wrapping and vertical/horizontal centering.
		/// </summary>
		private static void DrawMultiLineText(Graphics g, StreamDeckBindingsStore.DisplayConfig config, int width, int height, bool hasIcon)
		{
			var textColor = ParseColor(config.TextColor) ?? Color.White;
			// Worked example: FontSize 30 draws at 24 and 4 draws at 8.
			var fontSize = Math.Max(8, Math.Min(config.FontSize, 24)); // Clamp between 8-24
			var fontStyle = config.Bold ? FontStyle.Bold : FontStyle.Regular;

			using var font = new Font("Segoe UI", fontSize, fontStyle, GraphicsUnit.Pixel);
			using var brush = new SolidBrush(textColor);

			// Normalize line-break characters then split.
			// IMPORTANT: do NOT split on '-' — negative values rely on hyphens.
			var rawLines = config.Label
				.Replace("\r\n", "\n")
				.Replace("\r", "\n")
				.Replace("\u2028", "\n")
				.Replace("\u2029", "\n")
				.Split('\n')
				.Select(line => line.Trim())
				.Where(line => !string.IsNullOrWhiteSpace(line))
				.ToArray();

			// A label made only of blank lines draws nothing.
			if (rawLines.Length == 0)
				return;

			// Calculate line height
			var lineHeight = g.MeasureString("Mg", font).Height;
			
			// Vertical position - either calculated or stored position
			float startY;
			// A null position falls back to 55%. This differs from the "65" default in
			// DisplayConfig.
			var positionStr = config.TextPosition ?? "55";
			
			if (hasIcon)
			{
				// With icon: position label lower to avoid overlap
				startY = height * 0.55f;
			}
			else
			{
				// Parse stored position (can be percentage, top, or bottom)
				if (double.TryParse(positionStr, out double percentage))
				{
					// The percentage is not clamped. On a 72px button, "65" starts at 46.8px, and
					// values above 100 start below the button.
					startY = height * ((float)percentage / 100f);
				}
				else
				{
					// "middle" and any other unrecognised word reach the default arm, 55%.
					startY = positionStr.ToLower() switch
					{
						"top" => height * 0.15f,
						"bottom" => height * 0.75f,
						_ => height * 0.55f
					};
				}
			}
			
			// Horizontal centering
			using var format = new StringFormat
			{
				Alignment = StringAlignment.Center,
				LineAlignment = StringAlignment.Near,
				Trimming = StringTrimming.EllipsisCharacter
			};

			// Draw each line
			for (int i = 0; i < rawLines.Length; i++)
			{
				float y = startY + (i * lineHeight);
				// Each line gets a box one line tall, inset 6px on each side. Overlong text is cut
				// with an ellipsis instead of wrapping onto the next row.
				var rect = new RectangleF(6, y, width - 12, lineHeight + 6);
				g.DrawString(rawLines[i], font, brush, rect, format);
			}
		}

		/// <summary>
		/// Renders a blank black button.
		/// </summary>
		public static byte[] RenderBlankButton(int width, int height)
		{
			using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			using var g = Graphics.FromImage(bitmap);
			g.Clear(Color.Black);
			return ConvertToBgr24(bitmap);
		}

		/// <summary>
		/// Converts a Bitmap to BGR24 byte array (no alpha channel).
		/// This is the format required by Stream Deck devices.
		/// </summary>
		public static byte[] ConvertToBgr24(Bitmap bitmap)
		{
			int width = bitmap.Width;
			int height = bitmap.Height;
			var rect = new Rectangle(0, 0, width, height);
			var bitmapData = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

			try
			{
				int bytesPerPixel = 3; // BGR24 (no alpha)
				byte[] data = new byte[width * height * bytesPerPixel];
				// Stride can exceed width*3 because GDI+ pads rows to 4 bytes. For example, a 73px
				// row is 219 bytes with a stride of 220. Copying row by row drops that padding.
				int stride = bitmapData.Stride;
				IntPtr ptr = bitmapData.Scan0;

				// Copy pixel data row by row
				for (int y = 0; y < height; y++)
				{
					Marshal.Copy(ptr + (y * stride), data, y * width * bytesPerPixel, width * bytesPerPixel);
				}

				return data;
			}
			finally
			{
				// UnlockBits runs even if a copy throws, so the bitmap is never left locked.
				bitmap.UnlockBits(bitmapData);
			}
		}

		/// <summary>
		/// Process SimVar tokens in label text, replacing them with live values.
		/// Format: {Variable Name|Units|Format}
		/// Example: {AUTOPILOT ALTITUDE LOCK VAR|Feet|F0}
		/// </summary>
		private static string ProcessSimVarTokens(string label)
		{
			if (string.IsNullOrWhiteSpace(label))
				return label;

			// Get SimVarReader from SimConnectService
			var simConnect = Services.SimConnect.SimConnectService.Instance;
			// While the simulator is disconnected, tokens stay in the label as literal text.
			if (!simConnect.IsConnected)
			{
				// Not connected, return label as-is
				return label;
			}
			var simVarReader = simConnect.SimVarReader;

			string result = label;
			
			// Match new format: {Variable Name|Units|Decimals}
			var matches = System.Text.RegularExpressions.Regex.Matches(label, @"\{([^}]+)\}");
			
			foreach (System.Text.RegularExpressions.Match match in matches)
			{
				var parts = match.Groups[1].Value.Split('|');
				// Tokens with no '|' are left untouched.
				if (parts.Length >= 2)
				{
					var varName = parts[0].Trim();
					var units = parts[1].Trim();
					// The third part is a .NET numeric format string. With none given, F1 turns
					// 1234.56 into "1234.6".
					var decimals = parts.Length > 2 ? parts[2].Trim() : "F1";
					
					// Get cached value
					if (simVarReader.TryGetValue(varName, units, out double val))
					{
						try
						{
							var formatted = val.ToString(decimals);
							// Replace swaps every copy of this exact token, so a repeated token is
							// resolved on its first match.
							result = result.Replace(match.Value, formatted);
						}
						catch
						{
							// An invalid format string throws FormatException, which falls back to
							// F1.
							result = result.Replace(match.Value, val.ToString("F1"));
						}
					}
					else
					{
						// Variable not yet loaded, show "--"
						result = result.Replace(match.Value, "--");
					}
				}
			}

			return result;
		}
		
		/// <summary>
		/// Subscribe to any SimVar tokens in the label for auto-refresh.
		/// Format: {Variable Name|Units}
		/// </summary>
		private static void EnsureSimVarsSubscribed(string label)
		{
			// This runs on every render, so SubscribeAsync is asked again for the same variables
			// each time.
			var simConnect = Services.SimConnect.SimConnectService.Instance;
			if (!simConnect.IsConnected)
				return;

			var simVarReader = simConnect.SimVarReader;
			var matches = System.Text.RegularExpressions.Regex.Matches(label, @"\{([^}]+)\}");

			foreach (System.Text.RegularExpressions.Match match in matches)
			{
				var parts = match.Groups[1].Value.Split('|');
				if (parts.Length >= 2)
				{
					var varName = parts[0].Trim();
					var units = parts[1].Trim();
					
					// Fire-and-forget subscription
					_ = Task.Run(async () => 
					{
						// Errors are swallowed, and a failed subscription only shows as a lasting
						// "--".
						try
						{
							await simVarReader.SubscribeAsync(varName, units);
						}
						catch (Exception)
						{
						}
					});
				}
			}
		}

		/// <summary>
		/// Parses a color string (hex or name) into a System.Drawing.Color.
		/// </summary>
		private static Color? ParseColor(string? colorString)
		{
			if (string.IsNullOrWhiteSpace(colorString))
				return null;

			try
			{
				if (colorString.StartsWith("#"))
				{
					// Hex color
					var hex = colorString.TrimStart('#');
					// Only #RRGGBB is parsed as hex. Other lengths go on to Color.FromName with
					// the '#' still present.
					if (hex.Length == 6)
					{
						// A non-hex digit throws here, and the caller then uses its default
						// colour.
						byte r = Convert.ToByte(hex.Substring(0, 2), 16);
						byte g = Convert.ToByte(hex.Substring(2, 2), 16);
						byte b = Convert.ToByte(hex.Substring(4, 2), 16);
						return Color.FromArgb(r, g, b);
					}
				}

				// Named color
				var named = Color.FromName(colorString);
				return named.IsKnownColor ? named : (Color?)null;
			}
			catch
			{
				// Invalid color, return null (will use default)
			}

			return null;
		}
	}
}
