using System.Collections.Generic;

namespace Rocks.ViewModels.Misc;

public class IdEqualityComparer : IEqualityComparer<IIdClass>
{
    public bool Equals(IIdClass? x, IIdClass? y) => x.ID == y.ID;

    public int GetHashCode(IIdClass obj) => obj.ID;
}
