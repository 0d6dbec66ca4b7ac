using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Profile-scoped lifecycle utilities for Control Bindings.
    /// </summary>
    public static class ProfileLifecycleService
    {
        /// <summary>
        /// Purges all binding data (button/axis/LED) for a single device within a profile.
        /// Call before RemoveDeviceFromProfile when the user confirms device deletion.
        /// </summary>
        public static void PurgeDevice( Guid profileId, Guid deviceId, string deviceName )
        {
            // An empty profile or device id does nothing.
            if ( profileId == Guid.Empty || deviceId == Guid.Empty ) return;

            try
            {
                var buttonStore = new ButtonBindingStore();
                var axisStore   = new AxisBindingStore();
                var ledStore    = new HangarControl.Views.HoneycombBravo.BravoLedBindingStore();
                var layerStore  = new DeviceLayerStore();

                // Cover both identity spaces: the binding key the device's
                // bindings are stored under, and the actual device guid.
                var bindingKey = HangarControl.Views.ControlBindings.DeviceConfigView
                                              .GetBindingKeyForDeviceStatic( deviceId, deviceName );
                var names = new List<Guid> { bindingKey };
                // Avoids purging the same scope twice when the binding key is the device guid
                // itself.
                if ( deviceId != bindingKey ) names.Add( deviceId );

                // Binding scopes must be removed FROM EVERY STORE, and the
                // device LAYERS must go too: configs, their overlay layers
                // and each layer's OWN bindings live under scopes derived
                // from the config/layer keys.
                var allNames = new List<Guid>();
                foreach ( var name in names )
                {
                    var scopedId = ScopedIds.ForDevice( profileId, name );
                    allNames.Add( scopedId );

                    var lineInfo = layerStore.FindConfigKey( profileId, scopedId, name );
                    if ( lineInfo != null )
                    {
                        // The layer ids must be read before DeleteConfig below, because they come
                        // from the config being deleted.
                        foreach ( var layer in lineInfo.Config.Layers )
                        {
                            // Only non-default layers have a scope of their own; the default
                            // layer's bindings sit under scopedId.
                            if ( layer.IsDefault ) continue;
                            allNames.Add( DeviceLayerStore.GetLayerScopedId( scopedId, layer ) );
                        }
                        layerStore.DeleteConfig( lineInfo.Key );
                    }
                    // Also drop a config stored under the plain scoped-id key.
                    layerStore.DeleteConfig( DeviceLayerStore.KeyFromScopedId( scopedId ) );
                }

                // Runs after all configs are walked, so every collected scope, device and layer
                // alike, is cleared from every store.
                foreach ( var name in allNames )
                {
                    buttonStore.RemoveDevice( name );
                    axisStore.RemoveDevice  ( name );
                    ledStore.RemoveAllForDevice( name );
                }

                // Drop the layer gate's cached results so nothing cached for
                // the removed device outlives it.
                DeviceLayerGate.InvalidateCache();

                App.Logger?.LogVerbose( nameof( ControlBindings ), "PLS-010",
                    $"Purged device '{deviceId}' from profile '{profileId}' ({allNames.Count} scoped id(s))" );
            }
            catch ( Exception ex )
            {
                // Failures are logged, not thrown, so the caller carries on and the device may be
                // only partly purged.
                App.Logger?.LogError( nameof( ControlBindings ), "PLS-E010",
                    $"PurgeDevice failed for profile '{profileId}' device '{deviceId}': {ex.Message}" );
            }
        }

        /// <summary>
        /// Purges all binding data for an entire profile (call when a profile is deleted).
        /// </summary>
        public static void PurgeProfile( Guid profileId )
        {
            if ( profileId == Guid.Empty ) return;

            try
            {
                var deviceStore = new DeviceStore();
                var devices     = deviceStore.Load( profileId );

                // PurgeDevice catches its own errors, so one failing device does not stop the
                // others.
                foreach ( var d in devices )
                    PurgeDevice( profileId, d.Id, d.DisplayName );

                // Extra binding scopes (WingFlex panels, MIDI banks) are not
                // among this profile's own devices, so PurgeDevice never
                // reaches them; clear them here.
                try
                {
                    var buttonStore = new ButtonBindingStore();
                    var axisStore   = new AxisBindingStore();
                    var ledStore  = new HangarControl.Views.HoneycombBravo.BravoLedBindingStore();
                    var layerStore = new DeviceLayerStore();
                    foreach ( var exemplar in ExtraBindingScopes.ForProfile( profileId, 32 ) )
                    {
                        var scoped = ScopedIds.ForDevice( profileId, exemplar.RawKey );
                        var scopeNames = new List<Guid> { scoped };
                        // Same layer walk as PurgeDevice, keyed by the scope's raw key instead of
                        // a device guid.
                        var info   = layerStore.FindConfigKey( profileId, scoped, exemplar.RawKey );
                        if ( info != null )
                        {
                            foreach ( var layer in info.Config.Layers )
                                if ( !layer.IsDefault )
                                    scopeNames.Add( DeviceLayerStore.GetLayerScopedId( scoped, layer ) );
                            layerStore.DeleteConfig( info.Key );
                        }
                        foreach ( var name in scopeNames )
                        {
                            buttonStore.RemoveDevice( name );
                            axisStore.RemoveDevice( name );
                            ledStore.RemoveAllForDevice( name );
                        }
                    }
                }
                catch ( Exception ex )
                {
                    App.Logger?.LogWarning( nameof( ControlBindings ), "PLS-W022",
                        $"Could not clear WingFlex panel and MIDI bank bindings for profile '{profileId}': {ex.Message}" );
                }

                // Voice commands live under a fixed device id per profile,
                // which the device walk above never reaches.
                try
                {
                    // Each remaining step has its own try, so a failure in one never skips the
                    // steps after it.
                    Services.Voice.VoiceCommandStore.DeleteScope(
                        ScopedIds.ForDevice( profileId, Services.Voice.VoiceRuntime.DeviceGuid ) );
                }
                catch ( Exception ex )
                {
                    App.Logger?.LogWarning( nameof( ControlBindings ), "PLS-W021",
                        $"Could not clear voice commands for profile '{profileId}': {ex.Message}" );
                }

                // Aircraft-specific binding sets belong to the profile too.
                try
                {
                    var aircraftSvc = new AircraftBindingService(
                        new SettingsStore(), new ProfileStore(),
                        HangarControl.Services.SimConnect.SimConnectService.Instance );
                    aircraftSvc.ClearAllForProfile( profileId );
                }
                catch ( Exception ex )
                {
                    App.Logger?.LogWarning( nameof( ControlBindings ), "PLS-W020",
                        $"Could not clear aircraft bindings for profile '{profileId}': {ex.Message}" );
                }

                // The profile's input names go as well.
                try { InputNameStore.RemoveProfileNames( profileId ); } catch { }

                App.Logger?.LogVerbose( nameof( ControlBindings ), "PLS-020",
                    $"Purged profile '{profileId}' ({devices.Count} device(s))" );
            }
            catch ( Exception ex )
            {
                App.Logger?.LogError( nameof( ControlBindings ), "PLS-E020",
                    $"PurgeProfile failed for '{profileId}': {ex.Message}" );
            }
        }

        /// <summary>
        /// Duplicates all binding data from one profile to another.
        /// </summary>
        public static void DuplicateProfileBindings( Guid sourceProfileId, Guid targetProfileId )
        {
            // Empty ids and a copy onto itself do nothing.
            if ( sourceProfileId == Guid.Empty || targetProfileId == Guid.Empty ) return;
            if ( sourceProfileId == targetProfileId ) return;

            try
            {
                var deviceStore = new DeviceStore();
                var layerStore  = new DeviceLayerStore();
                var exportSvc   = new DeviceExportService();

                var srcDevices = deviceStore.Load( sourceProfileId );
                // The roster is saved before any binding is copied, so the target profile lists
                // every source device.
                deviceStore.Save( targetProfileId, srcDevices ); // replicate device roster

                foreach ( var srcDev in srcDevices )
                {
                    var bindingKey  = HangarControl.Views.ControlBindings.DeviceConfigView
                                                   .GetBindingKeyForDeviceStatic( srcDev.Id, srcDev.DisplayName );
                    var srcBase     = ScopedIds.ForDevice( sourceProfileId, bindingKey );
                    var targetBase  = ScopedIds.ForDevice( targetProfileId, bindingKey );

                    // Base bindings are copied for every device, even those without a layer config
                    // that the check below skips.
                    exportSvc.DuplicateLayerBindings( srcBase, targetBase );

                    // Duplicate the device layer config itself, under a key
                    // rebuilt for the target profile and device.
                    var lineInfo = layerStore.FindConfigKey( sourceProfileId, srcBase, srcDev.Id );
                    if ( lineInfo == null ) continue;

                    var cfg = lineInfo.Config;
                    // The key keeps the source's kind and suffix and only swaps in the target
                    // profile and device scope.
                    var targetKey = DeviceLayerStore.RebuildKey( lineInfo.Kind, lineInfo.Suffix,
                                                                 targetProfileId, targetBase );
                    var copy = new DeviceLayerStore.DeviceLayerConfig
                    {
                        DeviceKey = targetKey,
                        Enabled   = cfg.Enabled,
                        Layers    = cfg.Layers
                    };
                    layerStore.SaveConfig( copy );

                    // Layer-scoped bindings keep their own layer key but must
                    // be re-homed under the target device.
                    foreach ( var layer in cfg.Layers )
                    {
                        // The default layer's bindings are under the base scope and were already
                        // copied above.
                        if ( layer.IsDefault ) continue;
                        var srcLayerScoped = DeviceLayerStore.GetLayerScopedId( srcBase, layer );
                        var dstLayerScoped = DeviceLayerStore.GetLayerScopedId( targetBase, layer );
                        exportSvc.DuplicateLayerBindings( srcLayerScoped, dstLayerScoped );
                    }
                }

                // The input names travel with the bindings.
                try { InputNameStore.CopyProfileNames( sourceProfileId, targetProfileId ); }
                catch { }

                App.Logger?.LogVerbose( nameof( ControlBindings ), "PLS-030",
                    $"Duplicated bindings from profile '{sourceProfileId}' to '{targetProfileId}' ({srcDevices.Count} device(s))" );
            }
            catch ( Exception ex )
            {
                // A failure stops the remaining devices, but anything already copied stays in the
                // target profile.
                App.Logger?.LogError( nameof( ControlBindings ), "PLS-E030",
                    $"DuplicateProfileBindings failed ('{sourceProfileId}' -> '{targetProfileId}'): {ex.Message}" );
            }
        }
    }
}
