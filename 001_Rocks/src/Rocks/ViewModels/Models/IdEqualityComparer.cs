/*
 * Treats any two IIdClass objects as equal when their ID values match.
 */
using System.Collections.Generic;
using Rocks.Utils.Interfaces;

namespace Rocks.ViewModels.Models;

public class IdEqualityComparer : IEqualityComparer<IIdClass>
{
    public bool Equals(IIdClass? x, IIdClass? y) => x.ID == y.ID;

    /// <summary>
    /// Using the ID as the hash keeps equal-ID objects in one bucket.
    /// </summary>
    public int GetHashCode(IIdClass obj) => obj.ID;
}
