/*
 * Binds the generic ConvertToClass to Contaminante, forwarding the parameterless and type-taking
 * constructors unchanged.
 */
using System;

namespace Rocks.ViewModels.Models;

public class ConvertToContaminante : ConvertToClass<Contaminante>
{
    public ConvertToContaminante() : base()
    {
    }

    public ConvertToContaminante(Type itemType) : base(itemType)
    {
    }
}
