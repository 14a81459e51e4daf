/*
 * Specializes ConvertToClass for ClasseContaminante, passing both constructors straight through to
 * the generic base.
 */
using System;

namespace Rocks.ViewModels.Models;

public class ConvertToClasseContaminante : ConvertToClass<ClasseContaminante>
{
    public ConvertToClasseContaminante() : base()
    {
    }

    public ConvertToClasseContaminante(Type itemType) : base(itemType)
    {
    }
}
