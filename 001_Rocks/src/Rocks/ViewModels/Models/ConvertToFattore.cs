/*
 * Closes ConvertToClass over Fattore; both constructors only delegate to the base.
 */
using System;

namespace Rocks.ViewModels.Models;

public class ConvertToFattore : ConvertToClass<Fattore>
{
    public ConvertToFattore() : base()
    {
    }

    public ConvertToFattore(Type itemType) : base(itemType)
    {
    }
}
