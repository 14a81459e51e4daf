using System;

namespace Rocks.ViewModels.Misc;

public class ConvertToFattore : ConvertToClass<Fattore>
{
    public ConvertToFattore() : base()
    {
    }

    public ConvertToFattore(Type itemType) : base(itemType)
    {
    }
}
