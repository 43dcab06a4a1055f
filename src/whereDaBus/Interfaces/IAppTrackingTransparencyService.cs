/*
 * Abstraction for checking and requesting tracking permission, reported as MAUI PermissionStatus
 * values.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;

namespace whereDaBus.Interfaces;

public interface IAppTrackingTransparencyService
{
    Task<PermissionStatus> CheckStatusAsync();
    /// <summary>
    /// The returned task carries no status; the callback receives it.
    /// </summary>
    Task RequestAsync(Action<PermissionStatus> completionAction);
}
