/*
 * Asynchronous operations that enable or disable containers for a given hangar and profile, either
 * one at a time or as a list, with optional progress reports and cancellation. Only the
 * single-container enable takes a ConflictResolution; batch enable and both disable operations
 * offer no such choice.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

public interface IDeployService
{
    Task<DeployResult> EnableContainerAsync(string hangarId, string profileId, string containerId, ConflictResolution conflictResolution, IProgress<DeployProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<DeployResult> DisableContainerAsync(string hangarId, string profileId, string containerId, IProgress<DeployProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<BatchDeployResult> EnableContainersAsync(string hangarId, string profileId, List<string> containerIds, IProgress<DeployProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<BatchDeployResult> DisableContainersAsync(string hangarId, string profileId, List<string> containerIds, IProgress<DeployProgress>? progress = null, CancellationToken cancellationToken = default);
}
