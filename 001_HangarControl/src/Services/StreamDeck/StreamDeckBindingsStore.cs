using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Services.ControlBindings;
using System.Collections.Generic;
using System;

namespace HangarControl.Services.StreamDeck;

/// <summary>
/// Stores Stream Deck button bindings and per-profile enabled devices.
/// </summary>
public sealed class StreamDeckBindingsStore
{
	/// <summary>
	/// Load uses the same options, so the camelCase names round-trip. Null properties are left out
	/// of the file.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	};

	private static string ProfileDir(Guid profileId) => StoragePaths.GetProfileFolder(profileId);
	private static string FilePath(Guid profileId) => Path.Combine(ProfileDir(profileId), "streamdeck.json");

	public State Load(Guid profileId)
	{
		try
		{
			var path = FilePath(profileId);
			// A missing file yields a default State: brightness 75 and empty lists.
			if (!File.Exists(path)) return new State();
			var bytes = File.ReadAllBytes(path);
			var state = JsonSerializer.Deserialize<State>(bytes, Json);
			// A JSON "null" literal deserializes to null and is replaced by a default State.
			return state ?? new State();
		}
		catch { return new State(); }
	}

	public void Save(Guid profileId, State state)
	{
		// Failures are swallowed, so a caller is never told that the write did not happen.
		try
		{
			var path = FilePath(profileId);
			var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
			File.WriteAllBytes(path, bytes);
		}
		catch { }
	}

	/// <summary>
	/// Duplicates Stream Deck pages and button bindings from one profile to another.
	/// </summary>
	public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
	{
		var sourceState = Load(sourceProfileId);
		// Target settings not overwritten below are kept.
		var targetState = Load(targetProfileId);
		
		// Deep copy pages with new IDs
		targetState.Pages = sourceState.Pages.Select(p => new PageDefinition
		{
			Id = Guid.NewGuid().ToString("N"), // Generate new IDs for target profile
			Name = p.Name,
			Buttons = p.Buttons.Select(b => CloneButtonConfig(b)).ToList()
		}).ToList();
		
		// Point the current page at the copy of the source's current page
		var currentIndex = sourceState.Pages.FindIndex(p => p.Id == sourceState.CurrentPageId);
		targetState.CurrentPageId = currentIndex >= 0 ? targetState.Pages[currentIndex].Id : targetState.Pages.FirstOrDefault()?.Id;
		
		// Deep copy root-level buttons (for backward compatibility)
		targetState.Buttons = sourceState.Buttons.Select(b => CloneButtonConfig(b)).ToList();
		
		// Copy device enablement and settings
		targetState.EnabledDevices = new List<string>(sourceState.EnabledDevices);
		targetState.DefaultBrightness = sourceState.DefaultBrightness;
		
		Save(targetProfileId, targetState);
	}
	
	/// <summary>
	/// Creates a deep copy of a button configuration.
	/// </summary>
	private static ButtonConfig CloneButtonConfig(ButtonConfig source)
	{
		// Action, Display and IconRenderOptions get fresh objects.
		return new ButtonConfig
		{
			DeviceId = source.DeviceId,
			ButtonIndex = source.ButtonIndex,
			Action = source.Action == null ? null : new ButtonBindingStore.ActionSpec
			{
				Kind = source.Action.Kind,
				KeyboardChord = source.Action.KeyboardChord,
				SimEvent = source.Action.SimEvent,
				SimData = source.Action.SimData
			},
			Display = source.Display == null ? null : new DisplayConfig
			{
				Label = source.Display.Label,
				IconPath = source.Display.IconPath,
				BackgroundColor = source.Display.BackgroundColor,
				TextColor = source.Display.TextColor,
				FontSize = source.Display.FontSize,
				Bold = source.Display.Bold,
				TextPosition = source.Display.TextPosition,
				LibraryIconId = source.Display.LibraryIconId,
				IconRenderOptions = source.Display.IconRenderOptions == null ? null : new IconRenderOptions
				{
					Size = source.Display.IconRenderOptions.Size,
					BackgroundColor = source.Display.IconRenderOptions.BackgroundColor,
					IconColor = source.Display.IconRenderOptions.IconColor,
					ShowStateIndicator = source.Display.IconRenderOptions.ShowStateIndicator,
					StateColor = source.Display.IconRenderOptions.StateColor,
					IndicatorPosition = source.Display.IconRenderOptions.IndicatorPosition,
					LabelOverlay = source.Display.IconRenderOptions.LabelOverlay,
					LabelColor = source.Display.IconRenderOptions.LabelColor
				}
			},
			ConditionalDisplays = source.ConditionalDisplays?.Select(cd => new ConditionalDisplay
			{
				Condition = cd.Condition,
				Display = cd.Display
			}).ToList(),
			StateMode = source.StateMode,
			ManualToggleState = source.ManualToggleState
		};
	}

	public sealed class State
	{
		public List<string> EnabledDevices { get; set; } = new();
		public List<ButtonConfig> Buttons { get; set; } = new();
		/// <summary>
		/// Default 75 on a 0-100 scale.
		/// </summary>
		public int DefaultBrightness { get; set; } = 75; // 0-100 scale
		// Page management
		public List<PageDefinition> Pages { get; set; } = new();
		/// <summary>
		/// This stays null until a page is chosen and is omitted from the JSON while null.
		/// </summary>
		public string? CurrentPageId { get; set; }
	}
	
	/// <summary>
	/// Defines a page (profile) containing button bindings.
	/// </summary>
	public sealed class PageDefinition
	{
		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens.
		/// </summary>
		public string Id { get; set; } = Guid.NewGuid().ToString("N");
		public string Name { get; set; } = "Page 1";
		/// <summary>
		/// DEPRECATED: Buttons are now stored per-page. This array is ignored.
		/// Use Pages[].Buttons instead.
		/// </summary>
		[System.Obsolete("Buttons are now stored per-page. Use Pages[].Buttons instead.")]
		public List<ButtonConfig> Buttons { get; set; } = new();
	}

	public sealed class ButtonConfig
	{
		public string DeviceId { get; set; } = string.Empty;
		public int ButtonIndex { get; set; } // 0-31
		public ButtonBindingStore.ActionSpec? Action { get; set; }
		// Display configuration for eventual image support
		public DisplayConfig? Display { get; set; }
		// Conditional display: show different display based on condition
		public List<ConditionalDisplay>? ConditionalDisplays { get; set; }
		// State behavior configuration
		public StateMode StateMode { get; set; } = StateMode.Static;
		public bool ManualToggleState { get; set; } = false; // For ManualToggle mode
	}
	
	/// <summary>
	/// Button state behavior mode.
	/// </summary>
	public enum StateMode
	{
		/// <summary>
		/// No state changes - static button behavior.
		/// </summary>
		Static,
		
		/// <summary>
		/// Manual toggle between two displays on click (for momentary actions like SimConnect events).
		/// </summary>
		ManualToggle,
		
		/// <summary>
		/// Automatic state changes based on simulator conditions.
		/// </summary>
		Conditional
	}

	/// <summary>
	/// Configuration for button display/rendering.
	/// </summary>
	public sealed class DisplayConfig
	{
		public string? Label { get; set; } // Text to display on button
		/// <summary>
		/// The icon is drawn only if the file exists when the button is rendered.
		/// </summary>
		public string? IconPath { get; set; } // Optional path to icon image file
		/// <summary>
		/// This matches the renderer's fallback colour, RGB 26,26,26.
		/// </summary>
		public string BackgroundColor { get; set; } = "#1a1a1a"; // Hex color for background
		public string TextColor { get; set; } = "#ffffff"; // Hex color for text
		/// <summary>
		/// The renderer clamps this to 8-24.
		/// </summary>
		public int FontSize { get; set; } = 12; // Font size in pixels
		public bool Bold { get; set; } = false;
		/// <summary>
		/// "middle" has no case of its own in the renderer. It reaches the default arm, which
		/// places the label at 55%.
		/// </summary>
		public string TextPosition { get; set; } = "65"; // "top", "middle", "bottom", or percentage (0-100)
		public string? LibraryIconId { get; set; } // Icon identifier for SVG icons from icon library
		
		/// <summary>
		/// Icon rendering options from the UI icon system.
		/// Used when rendering SVG icons with colors and state.
		/// </summary>
		public IconRenderOptions? IconRenderOptions { get; set; }
	}
	
	/// <summary>
	/// Conditional display that changes based on a condition.
	/// </summary>
	public sealed class ConditionalDisplay
	{
		public ButtonBindingStore.ConditionSpec? Condition { get; set; }
		public DisplayConfig? Display { get; set; }
	}
}
