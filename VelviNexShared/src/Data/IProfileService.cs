/*
 * Profile storage contract that ProfileService forwards its static calls to.
 */
using System.Collections.Generic;
using VelviNex.Shared.Models;

namespace VelviNex.Shared.Data;

public interface IProfileService
{
    IEnumerable<Profile> List();
    void Save(Profile p);
    bool TryLoad(string name, out Profile? p);
}
