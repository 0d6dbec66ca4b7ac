using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Views;

namespace HangarControl.Services.Hardware
{
	/// <summary>
	/// Finds conditions that still reference a DirectInput device id no enumerated controller
	/// has, and offers to repoint them at the one that replaced it.
	///
	/// A held modifier such as "Combo X button pressed" is stored as
	/// DirectInput device id + button index. When Windows gives a device a new id after a
	/// driver, firmware or Windows update, a binding can still point at the old id and then
	/// never fire because its reference is never satisfied.
	///
	/// A reference that names a genuinely different physical controller (a second joystick,
	/// a throttle) also dangles when that controller is removed. This checks other
	/// controllers' ids first and only treats the stray ones as candidates, and the user
	/// decides for each one.
	/// </summary>
	public static class StaleDeviceConditions
	{
		private const string MODULE_ID = "StaleDeviceConditions";

		private static readonly Guid SysKeyboard = new("6F1D2B61-D5A0-11CF-BFC7-444553540000");
		private static readonly Guid SysMouse = new("6F1D2B60-D5A0-11CF-BFC7-444553540000");

		/// <summary>
		/// One device id a binding still refers to, with the buttons it is checked for.
		/// </summary>
		public sealed class Finding
		{
			public Guid StaleId { get; init; }
			public int BindingCount { get; set; }
			public SortedSet<int> Buttons { get; } = new();
		}

		private static bool IsDirectInputId(Guid id)
		{
			// The match uses the fixed suffix that the ids recognised here share, compared without
			// regard to case.
			return id.ToString("D").EndsWith("444553540000", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Scans the button bindings of the given device, in every profile that has it and in
		/// each of its non-default layers, for condition references to DirectInput ids that no
		/// configured or present controller has, grouped by the id they are stale against.
		///
		/// Keyboard and mouse ids, ids that already have an alias and ids the user already
		/// dismissed are never reported.
		/// </summary>
		public static List<Finding> FindFor(Guid rawDeviceId, Guid bindingKey)
		{
			var results = new Dictionary<Guid, Finding>();
			// If either id is empty, no profile is loaded and no finding is returned.
			if (rawDeviceId == Guid.Empty || bindingKey == Guid.Empty) return new();

			try
			{
				var profiles = new ProfileStore().Load().Profiles;

				// Both of the device's own ids are seeded here, so references to the device itself
				// are never reported.
				var known = new HashSet<Guid> { rawDeviceId, bindingKey };
				var scopedIds = new List<Guid>();
				var layerStore = new DeviceLayerStore();

				foreach (var p in profiles)
				{
					IReadOnlyList<DeviceStore.DeviceDto> deviceList;
					try { deviceList = Services.Caching.DeviceConfigCache.Instance.GetDevices(p.Id); }
					catch { continue; }

					bool hasInstance = false;
					foreach (var a in deviceList)
					{
						// Devices from every profile count as known, even profiles without this
						// device. A controller configured anywhere is never reported as stale.
						known.Add(a.Id);
						if (a.Id == rawDeviceId) hasInstance = true;
					}
					// Only profiles that contain this device contribute bindings to scan.
					if (!hasInstance) continue;

					var scoped = ScopedIds.ForDevice(p.Id, bindingKey);
					scopedIds.Add(scoped);

					try
					{
						var cfg = layerStore.LoadConfig(DeviceLayerStore.KeyFromScopedId(scoped));
						if (cfg != null)
						{
							foreach (var layer in cfg.Layers)
							{
								// The default layer is covered by the scoped id added above, so
								// only the extra layers are added here.
								if (!layer.IsDefault)
									scopedIds.Add(DeviceLayerStore.GetLayerScopedId(scoped, layer));
							}
						}
					}
					catch
					{
					}
				}

				// Controllers that are present right now also count as known. If the presence
				// query fails, the scan continues with the configured ids only.
				try { foreach (var g in Services.Caching.DevicePresenceCache.Instance.GetPresentDevicesWithNames().Keys) known.Add(g); }
				catch { }

				// One serialization per binding, then a walk over its node tree.
				var store = new ButtonBindingStore();
				// Distinct keeps a scoped id that was added twice from counting its bindings
				// twice.
				foreach (var bindingScopedId in scopedIds.Distinct())
				{
					foreach (var b in store.LoadAll(bindingScopedId))
					{
						if (b == null || b.Cleared) continue;
						JsonNode? root;
						try { root = JsonSerializer.SerializeToNode(b); } catch { continue; }
						if (root == null) continue;
						// BindingCount counts bindings, not references. A binding that checks
						// stale id X on buttons 3 and 5 adds {3, 5} to Buttons but only 1 to
						// BindingCount.
						var hitsInThisBinding = new HashSet<Guid>();
						Walk(root, (staleId, button) =>
						{
							if (known.Contains(staleId)) return;
							// Not a DirectInput id at all, so never a stale one.
							if (!IsDirectInputId(staleId)) return;
							// Keyboard and mouse live on the same id in every profile, so a
							// reference to one of them is always right.
							if (staleId == SysKeyboard || staleId == SysMouse) return;
							// Already recorded for another device on this PC.
							if (DeviceIdAliases.HasAlias(staleId)) return;
							// Already answered for good by the user.
							if (DeviceIdAliases.IsDismissed(staleId)) return;

							if (!results.TryGetValue(staleId, out var f))
							{
								f = new Finding { StaleId = staleId };
								results[staleId] = f;
							}
							f.Buttons.Add(button);
							hitsInThisBinding.Add(staleId);
						});
						foreach (var id in hitsInThisBinding) results[id].BindingCount++;
					}
				}
			}
			catch (Exception ex)
			{
				// A failure partway through still returns whatever findings were collected before
				// it.
				App.Logger?.LogWarning(MODULE_ID, "SDC-SCAN", $"Stale condition scan failed: {ex.Message}");
			}

			return results.Values.ToList();
		}

		private static void Walk(JsonNode node, Action<Guid, int> onCondition)
		{
			if (node is JsonObject o)
			{
				// A condition is an object carrying both a device id and a button index.
				if (o.TryGetPropertyValue("DeviceId", out var d)
					&& d is JsonValue dv && dv.TryGetValue<string>(out var ds)
					&& Guid.TryParse(ds, out var id) && id != Guid.Empty
					&& o.TryGetPropertyValue("ButtonIndex", out var b)
					&& b is JsonValue bv && bv.TryGetValue<int>(out var bi))
				{
					onCondition(id, bi);
				}
				foreach (var kv in o)
				{
					if (kv.Value is JsonNode c) Walk(c, onCondition);
				}
			}
			else if (node is JsonArray a)
			{
				foreach (var c in a)
				{
					if (c is JsonNode n) Walk(n, onCondition);
				}
			}
		}

		/// <summary>
		/// For each stale id found for the device, asks whether its bindings should be
		/// repointed at <paramref name="rawDeviceId"/>. Yes records an alias; No dismisses the
		/// id for good, since it may name a genuinely different physical controller.
		/// </summary>
		public static void OfferRepair(Window owner, Guid rawDeviceId, Guid bindingKey, string? deviceName)
		{
			List<Finding> findings;
			// Any failure simply means no prompt is shown.
			try { findings = FindFor(rawDeviceId, bindingKey); }
			catch { return; }
			if (findings.Count == 0) return;

			var who = string.IsNullOrWhiteSpace(deviceName) ? "controller" : deviceName!.Trim();
			var anyAccepted = false;

			foreach (var f in findings)
			{
				// Indexes are shown starting at 1, in ascending order: index 0 shows as "1". With
				// 14 buttons, the first 12 are listed followed by " and more".
				var buttons = string.Join(", ", f.Buttons.Take(12).Select(b => (b + 1).ToString()));
				if (f.Buttons.Count > 12) buttons += " and more";
				var bindings = f.BindingCount == 1 ? "1 binding" : $"{f.BindingCount} bindings";

				var msg =
					$"{bindings} on your {who} only fire while certain buttons are held " +
					$"(buttons {buttons}), but those checks point at a controller HangarControl doesn't have anymore. " +
					"Until they're fixed, those bindings do nothing.\n\n" +
					"This usually means Windows gave this controller a new ID after a Windows, driver or firmware update. " +
					"Its bindings were moved over, but those checks still use the old ID.\n\n" +
					$"If those buttons are on this {who}, click Yes and they'll work again in every profile. " +
					"If they're on a different controller, click No.";

				// Any answer other than Yes, including closing the box, takes the dismiss branch,
				// and that id is never offered again.
				var result = CustomMessageBox.Show(owner, msg, "Fix bindings for this controller?",
					MessageBoxButton.YesNo, MessageBoxImage.Question);

				if (result == MessageBoxResult.Yes)
				{
					DeviceIdAliases.Record(f.StaleId, rawDeviceId);
					anyAccepted = true;
					App.Logger?.LogVerbose(MODULE_ID, "SDC-FIX",
						$"User pointed {f.BindingCount} binding(s) from stale id {f.StaleId} at {rawDeviceId} ({who})");
				}
				else
				{
					DeviceIdAliases.Dismiss(f.StaleId);
					App.Logger?.LogVerbose(MODULE_ID, "SDC-SKIP",
						$"User kept stale id {f.StaleId} ({f.BindingCount} binding(s) on {who})");
				}
			}

			// An accepted alias changes what a condition resolves to, not what is on disk, so
			// the bindings are refreshed for the change to take effect.
			if (anyAccepted)
			{
				// Done once after all prompts rather than after each accepted alias. A failure
				// here leaves the recorded aliases in place.
				try { GlobalInputRuntime.Instance.RefreshWindowToggleBindings(); }
				catch { }
			}
		}
	}
}
