/*
 * One DataChanged event with plain EventArgs and no change details.
 */
using System;

namespace HangarControl.Services.Caching;

internal interface INotifyDataChanged
{
    event EventHandler? DataChanged;
}
