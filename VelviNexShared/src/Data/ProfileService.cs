/*
 * Static entry points that forward to a replaceable IProfileService.
 */
using System.Collections.Generic;
using VelviNex.Shared.Models;

namespace VelviNex.Shared.Data;

/// <summary>
/// Static facade.
/// </summary>
public static class ProfileService
{
    /// <summary>
    /// Read on every call, so assigning another implementation redirects all later calls.
    /// </summary>
    public static IProfileService Instance { get; set; } = new DefaultProfileService();

    public static IEnumerable<Profile> List() => Instance.List();
    public static void Save(Profile p) => Instance.Save(p);
    public static bool TryLoad(string name, out Profile? p) => Instance.TryLoad(name, out p);
}
